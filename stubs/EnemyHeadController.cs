// Stand-in for the game's part, which can't be had here: the enemy head controller whose Awake the plug-in
// patches, and a Headman head spawned as the game's prefab would be. Its meshes, materials and textures are
// shared by every head, as prefab assets are; their names are the ones a pack can target.
using UnityEngine;
using UnityEngine.Rendering;

public class EnemyHeadController : MonoBehaviour
{
    public Transform head;

    // The game's Awake finds its head; it is the point the plug-in patches.
    private void Awake() { head = transform; while (head.parent != null) head = head.parent; }

    private static readonly Material Face = NormalMapped(new Material("Headman Face", "_AlbedoTexture", "_AlbedoColor", "_NormalTexture", "_NormalStrength", "_TilingX", "_TilingY", "_OffsetX", "_OffsetY"));
    private static readonly Material Eyes = new Material("Headman Eyes", "_MainTex");
    private static readonly Material Visor = new Material("Headman Visor", "_EmissionColor");
    private static readonly Material Jaw = new Material("Headman Jaw", "_AlbedoTexture");
    private static readonly Material Mouth = new Material("Headman Mouth", "_AlbedoTexture");
    private static readonly Material MouthInside = new Material("Headman Mouth Inside", "_AlbedoTexture");
    private static readonly Material Hair = new Material("Headman Hair Strands", "_AlbedoTexture");
    private static readonly Material Antenna = new Material("Headman Antenna", "_AlbedoTexture");

    private static Material NormalMapped(Material material)
    {
        material.SetTexture("_AlbedoTexture", new Texture2D(64, 64, TextureFormat.RGBA32, true, false) { name = "Headman Face Albedo" });
        material.SetTexture("_NormalTexture", new Texture2D(64, 64, TextureFormat.RGBA32, true, true) { name = "Headman Face Normal" });
        material.EnableKeyword("_NORMALMAP");
        material.SetFloat("_NormalStrength", 1f); material.SetFloat("_TilingX", 2f); material.SetFloat("_TilingY", 2f);
        return material;
    }

    private static Mesh Quad(string name) => new Mesh { name = name, vertices = new Vector3[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(0, 1, 0) }, triangles = new[] { 0, 1, 2, 0, 2, 3 } };
    private static readonly Mesh FaceMesh = Quad("Headman Face"), EyesMesh = Quad("Headman Eyes"), VisorMesh = Quad("Headman Visor"), JawMesh = Quad("Headman Jaw"), MouthMesh = Quad("Headman Mouth"), MouthInsideMesh = Quad("Headman Mouth Inside"), HairMesh = Quad("Headman Hair"), AntennaMesh = Quad("Headman Antenna");

    private static MeshRenderer Node(Transform parent, string name, Mesh mesh, Material material)
    {
        var node = new GameObject(name);
        node.transform.SetParent(parent, false);
        node.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = node.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = new[] { material };
        return renderer;
    }

    // Spawns one Headman head: the controller sits on a nested child and is added last, so that its Awake
    // sees the whole head, as it does when the game instantiates the prefab.
    public static GameObject Spawn()
    {
        var root = new GameObject("Enemy - Head(Clone)");
        var visuals = new GameObject("Visuals").transform; visuals.SetParent(root.transform, false);
        Node(visuals, "Head Face", FaceMesh, Face);
        Node(visuals, "Head Face Talk", FaceMesh, Face);
        Node(visuals, "Head Eyes", EyesMesh, Eyes);
        Node(visuals, "Head Visor", VisorMesh, Visor);
        Node(visuals, "Head Jaw", JawMesh, Jaw);
        var mouth = Node(visuals, "Head Mouth", MouthMesh, Mouth);
        mouth.gameObject.layer = 9; mouth.shadowCastingMode = ShadowCastingMode.Off; mouth.receiveShadows = false;
        Node(visuals, "Mouth Inside", MouthInsideMesh, MouthInside);
        Node(visuals, "Head Hair", HairMesh, Hair);
        Node(visuals, "Head Antenna", AntennaMesh, Antenna);
        var logic = new GameObject("Logic").transform; logic.SetParent(root.transform, false);
        var controller = new GameObject("Head Controller"); controller.transform.SetParent(logic, false);
        controller.AddComponent<EnemyHeadController>();
        return root;
    }
}
