// The example host: plays the game's and BepInEx's part on the stand-ins in stubs/, so the plug-in starts as
// a user's game would start it. Usage: dotnet run --project example -- <plugins folder>
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using VelriRel;

// Loads the plug-in once and unloads it, printing every head's renderers, meshes and materials in
// between. One head exists before the plug-in's loader object is made and one is spawned after the
// first frame, so both cases are shown. Nothing the plug-in does is visible until an
// Engine.RunFrame call runs the behaviour messages and the deferred destroys, so each print comes
// after a frame.
if (args.Length != 1) { Console.Error.WriteLine("usage: dotnet run --project example -- <plugins folder>"); return 2; }
Paths.PluginPath = Path.GetFullPath(args[0]);
var heads = new List<GameObject> { EnemyHeadController.Spawn() };
var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<PhotoHeadPlugin>();
Engine.RunFrame();
heads.Add(EnemyHeadController.Spawn());
Engine.RunFrame();
PrintHeads("while loaded");
// Destroy only queues the loader; the next frame destroys it and runs the plug-in's OnDestroy.
UnityEngine.Object.Destroy(loader);
Engine.RunFrame();
PrintHeads("after unload");
return 0;

void PrintHeads(string when)
{
    for (var i = 0; i < heads.Count; i++)
    {
        Console.WriteLine("Head " + (i + 1) + " " + when + ":");
        foreach (var renderer in heads[i].transform.GetComponentsInChildren<Renderer>(true))
        {
            // Every renderer under a head is expected to carry a MeshFilter with a mesh here.
            var mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
            Console.WriteLine("  " + renderer.name + ": " + (renderer.enabled ? "shown" : "hidden") + ", mesh '" + mesh.name + "' (" + mesh.vertexCount + " vertices)");
            if (renderer.name.StartsWith("Forge fitted"))
                Console.WriteLine("    fitted under " + renderer.transform.parent.name + " at " + renderer.transform.localPosition + ", scale " + renderer.transform.localScale + ", rotation " + renderer.transform.localRotation);
            foreach (var material in renderer.sharedMaterials)
            {
                Texture albedo = null;
                // The first of the three slots that holds a texture wins; once one is found, the
                // later slots are skipped.
                foreach (var slot in new[] { "_AlbedoTexture", "_BaseMap", "_MainTex" }) if (albedo == null) albedo = material.GetTexture(slot);
                var normal = material.GetTexture("_NormalTexture");
                Console.WriteLine("    material '" + material.name + "': albedo " + (albedo == null ? "none" : "'" + albedo.name + "' " + albedo.width + "x" + albedo.height + " " + albedo.wrapMode)
                    + ", normal map " + (normal == null ? "none" : "'" + normal.name + "'") + (material.IsKeywordEnabled("_NORMALMAP") ? " (_NORMALMAP on)" : ""));
            }
        }
    }
}
