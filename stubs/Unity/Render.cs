// Stand-in for the Unity engine's rendering types (UnityEngine, UnityEngine.Rendering). Nothing is
// drawn here: meshes, materials, renderers, cameras, textures and sprites only keep their data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Bounds bounds { get; set; }
        public void MarkDynamic() { }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (var v in vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) / 2f, max - min);
        }
    }

    public class Material : Object { }

    public static class Shader
    {
        private static readonly List<string> Ids = new();
        /// <summary>
        /// Ids count up from 0 in the order names are first asked for, unlike Unity's
        /// engine-assigned ids.
        /// </summary>
        public static int PropertyToID(string name)
        {
            if (!Ids.Contains(name)) Ids.Add(name);
            return Ids.IndexOf(name);
        }
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> _colors = new();
        public void SetColor(int id, Color c) => _colors[id] = c;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public void SetPropertyBlock(MaterialPropertyBlock block) { }
    }

    public class MeshRenderer : Renderer { }

    public class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.tag == "MainCamera" && c.enabled);
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        private static readonly byte[] Png = { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>Takes a PNG's size; false on anything that isn't a PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only PNG is accepted and only its width and height are read, while Unity's LoadImage
            // also takes JPG and loads the pixels.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(Png)) return false;
            var r = new BinaryReader(new MemoryStream(data, 16, 8));
            tex.width = BigEndian(r.ReadBytes(4));
            tex.height = BigEndian(r.ReadBytes(4));
            return true;
        }
        private static int BigEndian(byte[] b) => b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3];
    }

    public class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { name = texture.name };
    }
}
