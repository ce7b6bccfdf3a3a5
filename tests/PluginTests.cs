using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using VelriRel;
using Xunit;

// Harmony's patches, the plug-in's Instance and the engine stand-in's objects are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelriRel.Tests
{
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// The sample face.png and face-geometry.json are read from the test output directory.
        /// </summary>
        private static readonly string Output = AppContext.BaseDirectory;
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh, empty plugins
        /// folder.
        /// </summary>
        private readonly string plugins = Directory.CreateTempSubdirectory("velrirel-plugins").FullName;
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;
        private readonly List<GameObject> made = new List<GameObject>();
        /// <summary>
        /// Set by Load; the undecodable-image test reads its Textures and Meshes.
        /// </summary>
        private PhotoHeadPlugin plugin;

        public PluginTests() { Console.SetOut(log); Paths.PluginPath = plugins; }

        public void Dispose()
        {
            // Destroy only queues; the frame after it runs the destroys and the plug-in's
            // OnDestroy before the console is restored.
            foreach (var gameObject in made) UnityEngine.Object.Destroy(gameObject);
            Engine.RunFrame();
            Console.SetOut(console);
            Directory.Delete(plugins, true);
        }

        // Writes a pack under plugins/<folder> with the sample photo as face.png and the sample geometry as face.json.
        private string Pack(PhotoSettings settings, string folder = "Pack")
        {
            // File.Copy throws if the file already exists, so each folder name can be used only
            // once per test.
            var root = Directory.CreateDirectory(Path.Combine(plugins, folder)).FullName;
            File.Copy(Path.Combine(Output, "face.png"), Path.Combine(root, "face.png"));
            File.Copy(Path.Combine(Output, "face-geometry.json"), Path.Combine(root, "face.json"));
            File.WriteAllText(Path.Combine(root, "forge-photo-head.json"), JsonConvert.SerializeObject(settings));
            return root;
        }

        /// <summary>
        /// A format-3 portrait pack that swaps the Headman Face mesh for the sample geometry and
        /// lists Head Antenna to hide, plus any mouth fits passed in.
        /// </summary>
        private static PhotoSettings Portrait(params VisualFit[] fits) => new PhotoSettings { format = 3, mode = "portrait_mesh", meshes = new[] { new MeshSkin { mesh = "Headman Face", texture = "face.png", geometry = "face.json" } }, hiddenRenderers = new[] { "Head Antenna" }, visualFits = fits };
        /// <summary>
        /// The default rotation (0, 0, 0.7071068, 0.7071068) has a squared length of 0.5 + 0.5 = 1,
        /// so it is normalized; the scale and w parameters let tests break that.
        /// </summary>
        private static VisualFit Fit(string anchor = "Headman Jaw", float scale = 1.5f, float w = 0.7071068f) => new VisualFit { mesh = "Headman Mouth", anchorMesh = anchor, localPosition = new[] { 0f, -0.1f, 0.05f }, localScale = new[] { scale, 1f, 1f }, localRotation = new[] { 0f, 0f, 0.7071068f, w } };

        private GameObject Head() { var head = EnemyHeadController.Spawn(); made.Add(head); return head; }

        // Adds the plug-in to a loader GameObject as BepInEx does, then runs a frame.
        private GameObject Load()
        {
            var loader = new GameObject("BepInEx_Manager"); made.Add(loader);
            plugin = loader.AddComponent<PhotoHeadPlugin>();
            Engine.RunFrame();
            return loader;
        }

        /// <summary>
        /// Searches inactive children too, and throws unless exactly one renderer has the name.
        /// </summary>
        private static MeshRenderer Node(GameObject head, string name) => head.transform.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == name);
        private static Material Material(GameObject head, string name) => Node(head, name).sharedMaterials.Single();
        private static Mesh MeshOf(GameObject head, string name) => Node(head, name).GetComponent<MeshFilter>().sharedMesh;
        /// <summary>
        /// True while the plug-in's Harmony id owns any patch.
        /// </summary>
        private static bool Patched() => Harmony.HasAnyPatches("local.velrirel.photohead");

        [Fact]
        public void Format2PutsThePhotoOnCopiesOfTheTargetMaterials()
        {
            // The ./face.png target must resolve to the same file as face.png, and the Visor
            // target has no albedo slot.
            Pack(new PhotoSettings { format = 2, mode = "mesh_texture", meshes = new[] { new MeshSkin { mesh = "Headman Face", texture = "face.png" }, new MeshSkin { mesh = "Headman Eyes", texture = "./face.png" }, new MeshSkin { mesh = "Headman Visor", texture = "face.png" } } });
            var head = Head();
            // Captured before loading, so the check below shows the shared material itself was not
            // changed.
            var shared = Material(head, "Head Face");
            Load();
            var face = Material(head, "Head Face");
            var photo = (Texture2D)face.GetTexture("_AlbedoTexture");
            Assert.Equal("Headman Face [Forge photo]", face.name);
            Assert.Equal(("Forge photo: face.png", 8, 4, TextureWrapMode.Repeat, FilterMode.Trilinear), (photo.name, photo.width, photo.height, photo.wrapMode, photo.filterMode));
            // Both face renderers and the eyes get the same texture object, so one file loads
            // once.
            Assert.Same(photo, Material(head, "Head Face Talk").GetTexture("_AlbedoTexture"));
            Assert.Same(photo, Material(head, "Head Eyes").GetTexture("_MainTex"));
            // The shared source material, the slotless target and the other renderers stay as they were.
            Assert.Equal("Headman Face Albedo", shared.GetTexture("_AlbedoTexture").name);
            Assert.Equal("Headman Visor", Material(head, "Head Visor").name);
            Assert.Equal("Headman Jaw", Material(head, "Head Jaw").name);
            Assert.Equal("Headman Face", MeshOf(head, "Head Face").name);
            Assert.True(Node(head, "Head Hair").enabled);
        }

        [Fact]
        public void HeadWithNoCompatibleRendererStaysAsItIsWithAReport()
        {
            // The only target is the Visor, which cannot take the photo.
            Pack(new PhotoSettings { format = 2, mode = "mesh_texture", meshes = new[] { new MeshSkin { mesh = "Headman Visor", texture = "face.png" } } });
            var head = Head();
            Load();
            Assert.Contains("No compatible renderers found", log.ToString());
            Assert.Equal("Headman Visor", Material(head, "Head Visor").name);
        }

        [Fact]
        public void Format3SwapsTheMeshDropsTheNormalMapAndHidesRenderers()
        {
            // The head here is spawned before the pack is written; that is fine, because the pack
            // is only read when the plug-in loads.
            var head = Head();
            Pack(Portrait());
            Load();
            var face = Material(head, "Head Face");
            // The portrait mesh is named after face.json, and the sample geometry has 5 vertices.
            Assert.Equal(("Forge portrait: face", 5), (MeshOf(head, "Head Face").name, MeshOf(head, "Head Face").vertexCount));
            Assert.Equal(TextureWrapMode.Clamp, face.GetTexture("_AlbedoTexture").wrapMode);
            Assert.Null(face.GetTexture("_NormalTexture"));
            Assert.False(face.IsKeywordEnabled("_NORMALMAP"));
            Assert.Equal((0f, 1f, 1f), (face.GetFloat("_NormalStrength"), face.GetFloat("_TilingX"), face.GetFloat("_TilingY")));
            // Mouth Inside and Head Hair are expected to be hidden too, although hiddenRenderers
            // names only Head Antenna.
            Assert.Equal(new[] { false, false, false, true }, new[] { "Head Antenna", "Mouth Inside", "Head Hair", "Head Eyes" }.Select(name => Node(head, name).enabled));
        }

        [Fact]
        public void MouthFitCopiesTheMouthUnderItsAnchorAndKeepsTheSourceHidden()
        {
            var head = Head();
            Pack(Portrait(Fit()));
            Load();
            var mouth = Node(head, "Head Mouth");
            var fitted = Node(head, "Forge fitted Headman Mouth");
            Assert.Equal("Head Jaw", fitted.transform.parent.name);
            Assert.Equal((-0.1f, 1.5f, 0.7071068f), (fitted.transform.localPosition.y, fitted.transform.localScale.x, fitted.transform.localRotation.w));
            // The copy keeps the mouth's material, shadow settings and the asserted layer.
            Assert.Equal((mouth.sharedMaterials.Single(), mouth.shadowCastingMode, mouth.receiveShadows, 9), (fitted.sharedMaterials.Single(), fitted.shadowCastingMode, fitted.receiveShadows, fitted.gameObject.layer));
            Assert.Same(MeshOf(head, "Head Mouth"), fitted.GetComponent<MeshFilter>().sharedMesh);
            Assert.True(fitted.enabled && !mouth.enabled);
            // The game turns the mouth back on and later deactivates it: the source stays hidden and the copy follows.
            mouth.enabled = true;
            // Only the next frame can turn the mouth off again, so the check must come after it.
            Engine.RunFrame();
            Assert.True(fitted.enabled && !mouth.enabled);
            mouth.gameObject.SetActive(false);
            Engine.RunFrame();
            Assert.False(fitted.enabled);
        }

        [Fact]
        public void FitWithAMissingAnchorRestoresTheHeadAndReports()
        {
            var head = Head();
            // Headman Tail is not on the head, so the whole head is expected to roll back.
            Pack(Portrait(Fit(anchor: "Headman Tail")));
            Load();
            Assert.Contains("Photo fit failed; original enemy restored", log.ToString());
            Assert.Equal(("Headman Face", "Headman Face"), (Material(head, "Head Face").name, MeshOf(head, "Head Face").name));
        }

        [Fact]
        public void PackBesideTheDllIsTakenBeforeThePluginsFolder()
        {
            // Two packs under the plugins folder would be refused; the one beside the DLL is taken instead.
            Pack(Portrait(), "One"); Pack(Portrait(), "Two");
            // This file sits in the shared output folder, so the finally block removes it before
            // other tests run.
            var beside = Path.Combine(Path.GetDirectoryName(typeof(PhotoHeadPlugin).Assembly.Location), "forge-photo-head.json");
            File.WriteAllText(beside, JsonConvert.SerializeObject(new PhotoSettings { format = 2, mode = "mesh_texture", meshes = new[] { new MeshSkin { mesh = "Headman Face", texture = "face.png" } } }));
            try
            {
                var head = Head();
                Load();
                Assert.Contains("Configuration: " + beside + "; format=2", log.ToString());
                Assert.Equal("Forge photo: face.png", Material(head, "Head Face").GetTexture("_AlbedoTexture").name);
            }
            finally { File.Delete(beside); }
        }

        [Fact]
        public void TwoPacksUnderThePluginsFolderAreRefused()
        {
            Pack(Portrait(), "One"); Pack(Portrait(), "Two");
            var head = Head();
            Load();
            Assert.Contains("Keep one Forge photo-head pack enabled per profile.", log.ToString());
            // A refused configuration must leave no PhotoHeadSkin on the head.
            Assert.Null(head.GetComponent<PhotoHeadSkin>());
        }

        [Fact]
        public void HeadsAtLoadAndSpawnedLaterAreEachSkinnedOnce()
        {
            var early = Head();
            Pack(Portrait());
            Load();
            var late = Head();
            // A second controller on the same head reaches the patched Awake again.
            Node(late, "Head Jaw").gameObject.AddComponent<EnemyHeadController>();
            Engine.RunFrame();
            foreach (var head in new[] { early, late })
            {
                Assert.Single(head.transform.GetComponentsInChildren<PhotoHeadSkin>(true));
                Assert.Equal("Headman Face [Forge photo]", Material(head, "Head Face").name);
            }
            // Split gives one more piece than there are matches: two applies give three pieces, so
            // the result is 2.
            Assert.Equal(2, log.ToString().Split("Applied 3D photo head").Length - 1);
        }

        [Fact]
        public void PackWithAnUndecodableImageIsRefusedAndLeavesHeadsAsTheyWere()
        {
            var root = Pack(new PhotoSettings { format = 3, mode = "portrait_mesh", meshes = new[] { new MeshSkin { mesh = "Headman Face", texture = "face.png", geometry = "face.json" }, new MeshSkin { mesh = "Headman Eyes", texture = "eyes.png", geometry = "face.json" } } });
            // eyes.png is not copied by Pack, so this writes a new file that cannot be decoded.
            File.WriteAllText(Path.Combine(root, "eyes.png"), "not an image");
            var head = Head();
            Load();
            // A head spawned after the failed load must stay untouched as well.
            var later = Head();
            Engine.RunFrame();
            Assert.Contains("Photo head could not load; original enemy is unchanged", log.ToString());
            Assert.Contains("Cannot decode", log.ToString());
            // Nothing from the failed load is kept, and no Harmony patch is left.
            Assert.Empty(plugin.Textures); Assert.Empty(plugin.Meshes);
            Assert.False(Patched());
            foreach (var skinless in new[] { head, later })
            {
                Assert.Null(skinless.GetComponent<PhotoHeadSkin>());
                Assert.Equal("Headman Face", Material(skinless, "Head Face").name);
            }
        }

        [Fact]
        public void UnloadRestoresHeadsAndDestroysWhatThePluginMade()
        {
            var head = Head();
            // Head Mouth is both the fit's source and a hidden renderer: its shown state is saved once.
            var settings = Portrait(Fit()); settings.hiddenRenderers = new[] { "Head Antenna", "Head Mouth" };
            Pack(settings);
            var loader = Load();
            // The objects the plug-in made are captured before unloading, so their destruction can
            // be checked afterwards.
            var copy = Material(head, "Head Face");
            var photo = copy.GetTexture("_AlbedoTexture");
            var portrait = MeshOf(head, "Head Face");
            var fitted = Node(head, "Forge fitted Headman Mouth");
            Assert.True(Patched());
            UnityEngine.Object.Destroy(loader);
            Engine.RunFrame();
            Assert.Equal(("Headman Face", "Headman Face"), (Material(head, "Head Face").name, MeshOf(head, "Head Face").name));
            Assert.True(new[] { "Head Antenna", "Mouth Inside", "Head Hair", "Head Mouth" }.All(name => Node(head, name).enabled));
            Assert.True(fitted == null && copy == null && photo == null && portrait == null);
            Assert.False(Patched());
            // A head spawned after unloading keeps its own material, which shows the patch is
            // gone.
            var later = Head();
            Engine.RunFrame();
            Assert.Equal("Headman Face", Material(later, "Head Face").name);
        }

        [Theory]
        [InlineData("/tmp/face.png")]
        [InlineData("../face.png")]
        [InlineData("../Pack2/face.png")]
        public void SafePathRefusesPathsOutsideThePack(string relative)
        {
            var folder = Path.Combine(plugins, "Pack");
            // photos/../photos/face.png collapses to photos/face.png, and a trailing slash on the
            // folder is accepted.
            Assert.Equal(Path.Combine(folder, "photos", "face.png"), PhotoHeadPlugin.SafePath(folder + "/", "photos/../photos/face.png"));
            // Covered cases: an absolute path, a climb out of the pack, and the sibling Pack2,
            // whose path begins with the same characters as Pack.
            Assert.ThrowsAny<Exception>(() => PhotoHeadPlugin.SafePath(folder, relative));
        }

        [Theory]
        [InlineData(new[] { 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f, 0f }, new[] { 0f, 0f, 1f, 0f }, new[] { 0, 1, 2 }, "Invalid portrait array lengths.")]
        [InlineData(new[] { 0f, 0f, 0f, 1f, 0f, 0f, 0f, float.NaN, 0f }, new[] { 0f, 0f, 1f, 0f, 0f, 1f }, new[] { 0, 1, 2 }, "Non-finite portrait coordinate.")]
        [InlineData(new[] { 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f, 0f }, new[] { 0f, 0f, 1f, 0f, 0f, 1f }, new[] { 0, 1, 3 }, "Invalid portrait triangle index.")]
        public void ValidateGeometryRefusesMalformedGeometry(float[] vertices, float[] uv, int[] triangles, string error)
        {
            // Nine normal floats give one normal for each of the three vertices.
            var geometry = new PortraitGeometry { vertices = vertices, uv = uv, normals = new float[9], triangles = triangles };
            Assert.Equal(error, Assert.ThrowsAny<Exception>(() => PhotoHeadPlugin.ValidateGeometry(geometry)).Message);
        }

        [Theory]
        [InlineData(0f, 0.7071068f, "Invalid mouth scale.")]
        [InlineData(1f, 0.5f, "Mouth rotation must be normalized.")]
        public void MalformedMouthFitsAreRefused(float scale, float w, string error)
        {
            Pack(Portrait(Fit(scale: scale, w: w)));
            var head = Head();
            Load();
            Assert.Contains(error, log.ToString());
            // The face mesh must stay as it was when the fit is refused.
            Assert.Equal("Headman Face", MeshOf(head, "Head Face").name);
        }
    }
}
