/*
 * Replaces the face of a head enemy with a photo texture, and in portrait mode with a custom mesh,
 * loaded from a JSON pack beside the plugin. PhotoHeadPlugin.Awake checks the pack and fills
 * shared dictionaries of textures, meshes, hidden renderer names and mouth fits, all keyed by
 * name. It then patches EnemyHeadController.Awake so that Attach adds a PhotoHeadSkin to each head
 * root, including heads that already exist. Each PhotoHeadSkin records every original before
 * changing it, so Restore can undo the change. A load failure rolls the plugin back; a failure
 * while applying restores only that head.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace VelriRel
{
    /// <summary>
    /// One target: mesh is the shared mesh name whose renderers get the photo; texture and geometry
    /// are paths relative to the pack, and geometry is read only in format 3.
    /// </summary>
    [Serializable] public class MeshSkin { public string mesh, texture, geometry; }
    /// <summary>
    /// Awake requires 3 values each for localPosition and localScale, and 4 quaternion values in x,
    /// y, z, w order for localRotation.
    /// </summary>
    [Serializable] public class VisualFit { public string mesh, anchorMesh; public float[] localPosition, localScale, localRotation; public bool hide; }
    /// <summary>
    /// Format 2 must pair with mode "mesh_texture" and format 3 with "portrait_mesh";
    /// hiddenRenderers and visualFits are read only in format 3.
    /// </summary>
    [Serializable] public class PhotoSettings { public int format; public string mode; public MeshSkin[] meshes; public string[] hiddenRenderers; public VisualFit[] visualFits; }
    /// <summary>
    /// Flat arrays: 3 floats per vertex for positions and normals, 2 for uv, and triangle indices
    /// in groups of three.
    /// </summary>
    [Serializable] public class PortraitGeometry { public float[] vertices, uv, normals; public int[] triangles; }

    [BepInPlugin("local.velrirel.photohead", "Forge 3D Photo Head", "3.0.1")]
    [BepInProcess("REPO.exe")]
    public sealed class PhotoHeadPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set at the start of Awake and cleared in OnDestroy; the static Attach and every
        /// PhotoHeadSkin reach the loaded data through it.
        /// </summary>
        internal static PhotoHeadPlugin Instance;
        /// <summary>
        /// Keyed by target mesh name, and several keys may point to one texture, so teardown
        /// destroys a HashSet of the values to free each texture once.
        /// </summary>
        internal readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        internal readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
        internal readonly HashSet<string> HiddenRenderers = new HashSet<string>();
        internal readonly Dictionary<string, VisualFit> VisualFits = new Dictionary<string, VisualFit>();
        /// <summary>
        /// Lets Attach act only between a complete load and an unload or failed load.
        /// </summary>
        private bool ready;
        private Harmony harmony;

        /// <summary>
        /// Resolves a pack path and rejects it unless it lands strictly inside the folder, with the
        /// check ignoring case. For example, folder "C:\P\pack" with "..\x.png" becomes
        /// "C:\P\x.png", which lacks the prefix "C:\P\pack\", so it throws. A relative path of "."
        /// resolves to the root itself and fails the same test.
        /// </summary>
        internal static string SafePath(string folder, string relative)
        {
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)) throw new Exception("Pack files must use relative paths.");
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var full = Path.GetFullPath(Path.Combine(root, relative));
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Pack file must be inside its own folder.");
            return full;
        }

        /// <summary>
        /// For example, 9 vertex floats give 3 vertices, which needs 6 uv and 9 normal floats and
        /// indices from 0 to 2. Any mismatch, more than 100000 vertices, NaN or infinity throws
        /// before a Mesh is built.
        /// </summary>
        internal static void ValidateGeometry(PortraitGeometry data)
        {
            if (data == null || data.vertices == null || data.vertices.Length == 0 || data.vertices.Length % 3 != 0) throw new Exception("Malformed portrait vertices.");
            var vertexCount = data.vertices.Length / 3;
            if (vertexCount > 100000 || data.uv == null || data.uv.Length != vertexCount * 2 || data.normals == null || data.normals.Length != vertexCount * 3 || data.triangles == null || data.triangles.Length == 0 || data.triangles.Length % 3 != 0) throw new Exception("Invalid portrait array lengths.");
            foreach (var values in new[] { data.vertices, data.uv, data.normals })
                foreach (var value in values)
                    if (float.IsNaN(value) || float.IsInfinity(value)) throw new Exception("Non-finite portrait coordinate.");
            foreach (var i in data.triangles) if (i < 0 || i >= vertexCount) throw new Exception("Invalid portrait triangle index.");
        }

        private static Mesh LoadGeometry(string path)
        {
            // Deserializing null data is caught by ValidateGeometry, which throws on a null
            // object.
            var data = JsonConvert.DeserializeObject<PortraitGeometry>(File.ReadAllText(path));
            ValidateGeometry(data);
            var count = data.vertices.Length / 3;
            var positions = new Vector3[count]; var normals = new Vector3[count]; var uvs = new Vector2[count];
            for (var i = 0; i < count; i++)
            {
                positions[i] = new Vector3(data.vertices[i * 3], data.vertices[i * 3 + 1], data.vertices[i * 3 + 2]);
                normals[i] = new Vector3(data.normals[i * 3], data.normals[i * 3 + 1], data.normals[i * 3 + 2]);
                uvs[i] = new Vector2(data.uv[i * 2], data.uv[i * 2 + 1]);
            }
            var result = new Mesh { name = "Forge portrait: " + Path.GetFileNameWithoutExtension(path) };
            // The default 16-bit index buffer addresses at most 65535 vertices, so larger meshes
            // switch to 32-bit indices before triangles are assigned.
            if (count > 65535) result.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            result.vertices = positions; result.uv = uvs; result.normals = normals; result.triangles = data.triangles;
            result.RecalculateBounds();
            // Passing true discards the CPU-side copy, so the mesh becomes unreadable from script
            // after this point.
            result.UploadMeshData(true);
            return result;
        }

        void Awake()
        {
            Instance = this;
            try
            {
                // The pack is looked for first beside this assembly; only if it is missing there
                // are all plugin folders searched.
                var folder = Path.GetDirectoryName(typeof(PhotoHeadPlugin).Assembly.Location);
                var config = Path.Combine(folder, "forge-photo-head.json");
                if (!File.Exists(config))
                {
                    var configs = Directory.GetFiles(Paths.PluginPath, "forge-photo-head.json", SearchOption.AllDirectories);
                    // Zero or several matching files are both rejected, so the pack folder is
                    // never ambiguous.
                    if (configs.Length != 1) throw new Exception("Keep one Forge photo-head pack enabled per profile.");
                    config = configs[0]; folder = Path.GetDirectoryName(config);
                }
                var settings = JsonConvert.DeserializeObject<PhotoSettings>(File.ReadAllText(config));
                Logger.LogInfo("Configuration: " + config + "; format=" + (settings == null ? "null" : settings.format.ToString()) + "; mode=" + (settings == null ? "null" : settings.mode) + "; targets=" + (settings != null && settings.meshes != null ? settings.meshes.Length.ToString() : "null"));
                // Only the two known format and mode pairs pass, and an empty target list is
                // refused.
                if (settings == null || settings.meshes == null || settings.meshes.Length == 0 || (!(settings.format == 2 && settings.mode == "mesh_texture") && !(settings.format == 3 && settings.mode == "portrait_mesh"))) throw new Exception("Rebuild this pack with the current 3D Photo Headman editor.");
                // Keyed by the resolved full path without regard to case, so targets sharing an
                // image decode it only once.
                var loaded = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
                foreach (var mesh in settings.meshes)
                {
                    if (mesh == null || string.IsNullOrWhiteSpace(mesh.mesh)) throw new Exception("Missing target mesh name.");
                    var texturePath = SafePath(folder, mesh.texture);
                    if (!loaded.TryGetValue(texturePath, out var texture))
                    {
                        // A 2x2 placeholder; LoadImage replaces its size and contents with the
                        // decoded image.
                        texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
                        // Added before decoding, so a texture that fails to decode is still in
                        // Textures and gets destroyed by the catch block. Add throws on a repeated
                        // mesh name, which also aborts the load.
                        Textures.Add(mesh.mesh, texture);
                        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(texturePath))) throw new Exception("Cannot decode " + texturePath);
                        texture.name = "Forge photo: " + Path.GetFileName(texturePath);
                        // Portrait UVs use Clamp, so samples at the edges do not wrap onto the
                        // opposite side of the photo.
                        texture.wrapMode = settings.format == 3 ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
                        // Apply(true, true) builds the mipmaps that trilinear filtering needs and
                        // then frees the CPU copy of the pixels.
                        texture.filterMode = FilterMode.Trilinear; texture.anisoLevel = 4; texture.Apply(true, true);
                        loaded.Add(texturePath, texture);
                    }
                    else Textures.Add(mesh.mesh, texture);
                    // Format 3 needs a geometry file for every target; a missing or invalid one
                    // throws and rolls back the whole pack.
                    if (settings.format == 3) Meshes.Add(mesh.mesh, LoadGeometry(SafePath(folder, mesh.geometry)));
                }
                if (settings.format == 3 && settings.hiddenRenderers != null) foreach (var name in settings.hiddenRenderers) HiddenRenderers.Add(name);
                if (settings.format == 3 && settings.visualFits != null) foreach (var fit in settings.visualFits)
                    {
                        if (fit == null || string.IsNullOrWhiteSpace(fit.mesh) || string.IsNullOrWhiteSpace(fit.anchorMesh) || fit.localPosition == null || fit.localPosition.Length != 3 || fit.localScale == null || fit.localScale.Length != 3 || fit.localRotation == null || fit.localRotation.Length != 4) throw new Exception("Malformed mouth fit.");
                        foreach (var value in fit.localPosition) if (float.IsNaN(value) || float.IsInfinity(value)) throw new Exception("Non-finite mouth fit.");
                        foreach (var value in fit.localScale) if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0f) throw new Exception("Invalid mouth scale.");
                        var squaredLength = 0f; foreach (var value in fit.localRotation) { if (float.IsNaN(value) || float.IsInfinity(value)) throw new Exception("Invalid mouth rotation."); squaredLength += value * value; }
                        // A rotation counts as normalized when its squared length is within 0.01
                        // of 1; for example (0, 0, 0, 1) gives exactly 1 and passes.
                        if (Math.Abs(squaredLength - 1f) > 0.01) throw new Exception("Mouth rotation must be normalized.");
                        VisualFits.Add(fit.mesh, fit);
                    }
                var target = AccessTools.TypeByName("EnemyHeadController");
                var awake = target == null ? null : AccessTools.DeclaredMethod(target, "Awake");
                if (awake == null) throw new Exception("EnemyHeadController.Awake was not found.");
                harmony = new Harmony("local.velrirel.photohead");
                // Set before patching and before handling existing heads, because Attach returns
                // early while ready is false.
                ready = true;
                // The postfix runs after every later EnemyHeadController.Awake, and Harmony fills
                // Attach's __instance with the controller.
                harmony.Patch(awake, postfix: new HarmonyMethod(typeof(PhotoHeadPlugin), "Attach"));
                // Heads created before the plugin loaded have already run Awake, so the patch
                // misses them and they are attached here.
                foreach (var enemy in FindObjectsOfType(target)) Attach((Component)enemy);
                Logger.LogInfo("Loaded " + Textures.Count + " Headman targets, " + loaded.Count + " photo textures and " + Meshes.Count + " portrait meshes.");
            }
            catch (Exception error)
            {
                // Rollback undoes whatever was set up before the failure, leaving the dictionaries
                // empty and Attach inactive.
                ready = false; if (harmony != null) harmony.UnpatchSelf();
                foreach (var texture in new HashSet<Texture2D>(Textures.Values)) Destroy(texture);
                foreach (var mesh in Meshes.Values) Destroy(mesh);
                Textures.Clear(); Meshes.Clear(); HiddenRenderers.Clear(); VisualFits.Clear();
                Logger.LogError("Photo head could not load; original enemy is unchanged: " + error);
            }
        }

        /// <summary>
        /// Walks up from the controller to the nearest ancestor named "Enemy - Head" or its clone
        /// and does nothing if the scene root is reached without one. The skin is added at most
        /// once per head root.
        /// </summary>
        private static void Attach(Component __instance)
        {
            if (Instance == null || !Instance.ready) return;
            var root = __instance.transform;
            while (root.parent != null && root.name != "Enemy - Head" && root.name != "Enemy - Head(Clone)") root = root.parent;
            if (root.name != "Enemy - Head" && root.name != "Enemy - Head(Clone)") return;
            if (root.GetComponent<PhotoHeadSkin>() == null) root.gameObject.AddComponent<PhotoHeadSkin>();
        }

        internal void Report(string message) { Logger.LogInfo(message); }

        void OnDestroy()
        {
            ready = false;
            if (harmony != null) harmony.UnpatchSelf();
            // Heads are restored before the textures and meshes they use are destroyed below.
            foreach (var skin in FindObjectsOfType<PhotoHeadSkin>()) skin.Restore();
            foreach (var texture in new HashSet<Texture2D>(Textures.Values)) Destroy(texture);
            foreach (var mesh in Meshes.Values) Destroy(mesh);
            Meshes.Clear();
            HiddenRenderers.Clear(); VisualFits.Clear();
            Textures.Clear();
            Instance = null;
        }
    }

    /// <summary>
    /// Per-head overlay: it records originals, changes materials, meshes and visibility on Start,
    /// and undoes all of it in Restore.
    /// </summary>
    public sealed class PhotoHeadSkin : MonoBehaviour
    {
        /// <summary>
        /// Material arrays as they were before replacement, for each renderer that changed.
        /// </summary>
        private readonly Dictionary<Renderer, Material[]> originals = new Dictionary<Renderer, Material[]>();
        /// <summary>
        /// Materials copied by this component; only these are destroyed in Restore, never the
        /// originals they came from.
        /// </summary>
        private readonly List<Material> owned = new List<Material>();
        private readonly Dictionary<MeshFilter, Mesh> originalMeshes = new Dictionary<MeshFilter, Mesh>();
        /// <summary>
        /// First-seen enabled state of every renderer this component disabled.
        /// </summary>
        private readonly Dictionary<Renderer, bool> originalVisibility = new Dictionary<Renderer, bool>();
        private readonly List<GameObject> fittedMouths = new List<GameObject>();
        /// <summary>
        /// Pairs an original mouth renderer with its fitted copy so LateUpdate can keep them in
        /// step.
        /// </summary>
        private readonly List<MouthBinding> mouthBindings = new List<MouthBinding>();
        private sealed class MouthBinding { internal MeshRenderer source, fitted; internal bool hide; }
        /// <summary>
        /// Checked in this order; the first property a material has receives the photo.
        /// </summary>
        private static readonly string[] AlbedoSlots = { "_AlbedoTexture", "_BaseMap", "_MainTex" };

        void Start()
        {
            // Any exception while applying undoes the partial changes, so this head stays as it
            // was.
            try { Apply(); }
            catch (Exception error) { Restore(); if (PhotoHeadPlugin.Instance != null) PhotoHeadPlugin.Instance.Report("Photo fit failed; original enemy restored: " + error); }
        }

        private void Apply()
        {
            var plugin = PhotoHeadPlugin.Instance;
            if (plugin == null) return;
            var filters = GetComponentsInChildren<MeshFilter>(true);
            var anchors = new Dictionary<string, Transform>();
            // Maps each original mesh name to its first transform before any mesh is swapped;
            // mouth fits look up their anchor by these names.
            foreach (var filter in filters) if (filter.sharedMesh != null && !anchors.ContainsKey(filter.sharedMesh.name)) anchors.Add(filter.sharedMesh.name, filter.transform);
            var count = 0;
            foreach (var filter in filters)
            {
                var mesh = filter.sharedMesh; var renderer = filter.GetComponent<MeshRenderer>();
                // Only renderers whose mesh name is a pack target are changed.
                if (mesh == null || renderer == null || !plugin.Textures.TryGetValue(mesh.name, out var texture)) continue;
                var current = renderer.sharedMaterials; var replacement = new Material[current.Length]; var changed = false;
                for (var i = 0; i < current.Length; i++)
                {
                    replacement[i] = current[i];
                    if (current[i] == null) continue;
                    string slot = null;
                    // Material slots that are null or lack any albedo property are kept as they
                    // are.
                    foreach (var candidate in AlbedoSlots) if (current[i].HasProperty(candidate)) { slot = candidate; break; }
                    if (slot == null) continue;
                    var material = new Material(current[i]) { name = current[i].name + " [Forge photo]" };
                    material.SetTexture(slot, texture); material.SetTextureScale(slot, Vector2.one); material.SetTextureOffset(slot, Vector2.zero);
                    if (material.HasProperty("_AlbedoColor")) material.SetColor("_AlbedoColor", Color.white);
                    // Portrait targets lose their normal maps and custom tiling or offset, so the
                    // old face's bumps and UV layout do not distort the photo.
                    if (plugin.Meshes.ContainsKey(mesh.name))
                    {
                        foreach (var property in new[] { "_NormalTexture", "_NormalMap", "_BumpMap" }) if (material.HasProperty(property)) material.SetTexture(property, null);
                        material.DisableKeyword("_NORMALMAP");
                        if (material.HasProperty("_NormalStrength")) material.SetFloat("_NormalStrength", 0f);
                        if (material.HasProperty("_BumpScale")) material.SetFloat("_BumpScale", 0f);
                        foreach (var property in new[] { "_TilingX", "_TilingY" }) if (material.HasProperty(property)) material.SetFloat(property, 1f);
                        foreach (var property in new[] { "_OffsetX", "_OffsetY" }) if (material.HasProperty(property)) material.SetFloat(property, 0f);
                    }
                    replacement[i] = material; owned.Add(material); changed = true;
                }
                // A renderer is recorded, and its mesh swapped, only if at least one slot was
                // replaced; count counts such renderers.
                if (!changed) continue;
                originals[renderer] = current; renderer.sharedMaterials = replacement;
                if (plugin.Meshes.TryGetValue(mesh.name, out var replacementMesh))
                {
                    originalMeshes[filter] = mesh;
                    filter.sharedMesh = replacementMesh;
                }
                count++;
            }
            // With no target matched, mouth fitting and hiding are skipped as well.
            if (count == 0) { plugin.Report("No compatible renderers found; original face remains visible."); return; }
            foreach (var filter in filters)
            {
                if (filter.sharedMesh == null || !plugin.VisualFits.TryGetValue(filter.sharedMesh.name, out var fit)) continue;
                var source = filter.GetComponent<MeshRenderer>(); Transform anchor;
                if (source == null || !anchors.TryGetValue(fit.anchorMesh, out anchor)) throw new Exception("Missing mouth anchor: " + fit.anchorMesh);
                // Registered before the anchor check can throw, so Restore can destroy it.
                var fittedObject = new GameObject("Forge fitted " + fit.mesh); fittedMouths.Add(fittedObject);
                fittedObject.layer = source.gameObject.layer;
                // Parented under the anchor with its local offset from the fit, so the mouth moves
                // with that part of the head.
                fittedObject.transform.SetParent(anchor, false);
                fittedObject.transform.localPosition = new Vector3(fit.localPosition[0], fit.localPosition[1], fit.localPosition[2]);
                fittedObject.transform.localScale = new Vector3(fit.localScale[0], fit.localScale[1], fit.localScale[2]);
                fittedObject.transform.localRotation = new Quaternion(fit.localRotation[0], fit.localRotation[1], fit.localRotation[2], fit.localRotation[3]);
                fittedObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                var fittedRenderer = fittedObject.AddComponent<MeshRenderer>();
                fittedRenderer.sharedMaterials = source.sharedMaterials;
                fittedRenderer.shadowCastingMode = source.shadowCastingMode;
                fittedRenderer.receiveShadows = source.receiveShadows;
                // The source stays present but disabled; its copy shows in its place.
                originalVisibility[source] = source.enabled;
                source.enabled = false;
                mouthBindings.Add(new MouthBinding { source = source, fitted = fittedRenderer, hide = fit.hide });
                fittedRenderer.enabled = !fit.hide && MouthVisible(source);
            }
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                var hide = plugin.HiddenRenderers.Contains(renderer.name);
                // In portrait mode the inner mouth renderers and any renderer using a material
                // whose name begins with "Headman Hair" are always hidden.
                if (plugin.Meshes.Count > 0 && renderer.name.StartsWith("Mouth Inside", StringComparison.Ordinal)) hide = true;
                if (plugin.Meshes.Count > 0)
                    foreach (var material in renderer.sharedMaterials)
                        if (material != null && material.name.StartsWith("Headman Hair", StringComparison.OrdinalIgnoreCase)) hide = true;
                if (!hide) continue;
                // A fitted mouth's source was already saved, and disabled, above; its first state is kept.
                if (!originalVisibility.ContainsKey(renderer)) originalVisibility[renderer] = renderer.enabled;
                renderer.enabled = false;
            }
            plugin.Report("Applied 3D photo head to " + count + " Headman renderers, including animation variants.");
        }

        private static bool MouthVisible(MeshRenderer source)
        {
            // Uses the active state rather than enabled, because the source renderer is kept
            // disabled.
            return source != null && source.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Runs each frame so the fitted copy follows its source's active state. The source is
        /// disabled again in case other code enabled it.
        /// </summary>
        void LateUpdate()
        {
            foreach (var binding in mouthBindings)
            {
                if (binding.fitted != null) binding.fitted.enabled = !binding.hide && MouthVisible(binding.source);
                if (binding.source != null) binding.source.enabled = false;
            }
        }

        public void Restore()
        {
            foreach (var pair in originals) if (pair.Key != null) pair.Key.sharedMaterials = pair.Value;
            originals.Clear();
            foreach (var pair in originalMeshes) if (pair.Key != null) pair.Key.sharedMesh = pair.Value;
            foreach (var pair in originalVisibility) if (pair.Key != null) pair.Key.enabled = pair.Value;
            originalMeshes.Clear(); originalVisibility.Clear();
            // Deactivated first because Destroy takes effect only at the end of the frame.
            foreach (var fittedObject in fittedMouths) if (fittedObject != null) { fittedObject.SetActive(false); Destroy(fittedObject); }
            fittedMouths.Clear(); mouthBindings.Clear();
            // Owned copies are destroyed only after the original materials are back on the
            // renderers.
            foreach (var material in owned) if (material != null) Destroy(material);
            owned.Clear();
        }

        /// <summary>
        /// Restore also runs when the head is destroyed, so copied materials and fitted objects are
        /// freed with it.
        /// </summary>
        void OnDestroy() { Restore(); }
    }
}
