using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace RoiDesRats;

// One piece of the model: its mesh, the Kit.Materials index of each sub-mesh, and the object it
// hangs on in the model (null for a detached part).
internal class Part
{
    internal Mesh Mesh;
    internal int[] MaterialIndices;
    internal Transform Transform;
}

// Builds the model from the embedded mesh file: the parts, their materials and free props.
internal static class Kit
{
    internal static Material[] Materials;
    static Shader shader;

    internal static void Init() => shader = Shader.Find("Standard");

    // The mesh file is text: "part NAME" starts a part, "v x y z" adds a vertex, "m N" starts a
    // sub-mesh drawn with material N, and "f a b c" adds a triangle to that sub-mesh.
    internal static Dictionary<string, Part> LoadMeshes(byte[] file)
    {
        var parts = new Dictionary<string, Part>();
        string name = null;
        var verts = new List<Vector3>();
        var subs = new List<List<int>>();
        var mats = new List<int>();
        void Close()
        {
            if (name == null) return;
            var mesh = new Mesh { name = name, vertices = verts.ToArray(), subMeshCount = subs.Count };
            for (int i = 0; i < subs.Count; i++) mesh.SetTriangles(subs[i].ToArray(), i);
            parts[name] = new Part { Mesh = mesh, MaterialIndices = mats.ToArray() };
            verts.Clear(); subs.Clear(); mats.Clear();
        }
        foreach (string line in Encoding.UTF8.GetString(file).Split('\n'))
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) continue;
            switch (w[0])
            {
                case "part": Close(); name = w[1]; break;
                case "v": verts.Add(new Vector3(F(w[1]), F(w[2]), F(w[3]))); break;
                case "m": mats.Add(int.Parse(w[1])); subs.Add(new List<int>()); break;
                case "f": subs[subs.Count - 1].AddRange(new[] { int.Parse(w[1]), int.Parse(w[2]), int.Parse(w[3]) }); break;
                default: throw new InvalidDataException("Unknown mesh line: " + line);
            }
        }
        Close();
        return parts;
    }

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    internal static Material Mat(string name, float smoothness, float metallic, Color emission, float alpha)
    {
        var m = new Material(shader) { name = name };
        m.SetFloat("_Glossiness", smoothness);
        m.SetFloat("_Metallic", metallic);
        m.color = new Color(1f, 1f, 1f, alpha);
        // Only a glowing material (the eyes) turns emission on.
        if (emission.r + emission.g + emission.b > 0f)
        {
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", emission);
        }
        return m;
    }

    // One Part per ModelLayout entry; all but the detached ones hang under their parent (the root
    // when empty) at their pivot. Every part is stored in parts under its name.
    internal static void Build(Transform root, Dictionary<string, Part> meshes, Dictionary<string, Part> parts)
    {
        for (int i = 0; i < ModelLayout.Parts.Length; i++)
        {
            string name = ModelLayout.Parts[i];
            var part = new Part { Mesh = meshes[name].Mesh, MaterialIndices = meshes[name].MaterialIndices };
            if (Array.IndexOf(ModelLayout.Detached, name) < 0)
            {
                part.Transform = Show(name, part).transform;
                part.Transform.SetParent(ModelLayout.Parents[i] == "" ? root : parts[ModelLayout.Parents[i]].Transform, false);
                part.Transform.localPosition = ModelLayout.Pivots[i];
            }
            parts[name] = part;
        }
    }

    // A free-standing object showing the part, such as one rat of the wave.
    internal static GameObject Prop(string name, Part part, Vector3 position, Quaternion rotation, float scale)
    {
        var go = Show(name, part);
        go.transform.position = position;
        go.transform.rotation = rotation;
        go.transform.localScale = Vector3.one * scale;
        return go;
    }

    static GameObject Show(string name, Part part)
    {
        var go = new GameObject(name);
        go.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
        go.AddComponent<MeshRenderer>().sharedMaterials = Array.ConvertAll(part.MaterialIndices, i => Materials[i]);
        return go;
    }
}
