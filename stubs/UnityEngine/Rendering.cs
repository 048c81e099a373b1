// Stand-in for Unity's rendering (UnityEngine, UnityEngine.Rendering): meshes, materials with their shader's
// properties, renderers, particle systems and the camera. The renderer is not rebuilt: nothing is drawn, and
// Graphics.DrawMesh only counts the draws of the frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, string[]> known = new Dictionary<string, string[]>
        {
            ["Sprites/Default"] = new[] { "_MainTex", "_Color" },
            ["Standard"] = new[] { "_MainTex", "_Color", "_Glossiness", "_Metallic" },
        };
        internal string[] properties;

        /// <summary>
        /// Only the two names listed above are known, and any other name gives null. Unity finds
        /// any shader that is included in the build.
        /// </summary>
        public static Shader Find(string name) => known.TryGetValue(name, out var p) ? new Shader { name = name, properties = p } : null;
    }

    public class Material : Object
    {
        private readonly Shader shader;
        private readonly Dictionary<string, Color> colors;
        private readonly Dictionary<string, float> floats;

        public Material(Shader shader) { this.shader = shader; colors = new Dictionary<string, Color>(); floats = new Dictionary<string, float>(); }
        public Material(Material source) { shader = source.shader; colors = new Dictionary<string, Color>(source.colors); floats = new Dictionary<string, float>(source.floats); }

        public Color color { get => colors.TryGetValue("_Color", out var c) ? c : Color.white; set => SetColor("_Color", value); }
        public bool HasProperty(string name) => shader.properties.Contains(name);
        public void SetColor(string name, Color c) => colors[name] = c;
        public void SetFloat(string name, float f) => floats[name] = f;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public Vector3[] normals { get; set; }
        public int[] triangles { get; set; }
        public Bounds bounds { get; private set; }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (var v in vertices)
                for (int i = 0; i < 3; i++) { lo[i] = MathF.Min(lo[i], v[i]); hi[i] = MathF.Max(hi[i], v[i]); }
            bounds = new Bounds((lo + hi) / 2f, hi - lo);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public int particleCount { get; private set; }

        public void Emit(int count) { particleCount += count; isPlaying = true; }

        public void Stop(bool withChildren, ParticleSystemStopBehavior behaviour)
        {
            foreach (var ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            {
                ps.isPlaying = false;
                if (behaviour == ParticleSystemStopBehavior.StopEmittingAndClear) ps.particleCount = 0;
            }
        }
    }

    public class Camera : Component
    {
        /// <summary>
        /// Any camera counts here. Unity's Camera.main returns the first enabled camera tagged
        /// MainCamera, so an untagged camera would give null there.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault();
    }

    public static class Graphics
    {
        public static int drawsThisFrame { get; internal set; }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) => drawsThisFrame++;
    }
}
