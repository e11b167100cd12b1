// Stand-in for the Unity engine's rendering API (UnityEngine, UnityEngine.Rendering), not a
// renderer: cameras run their command buffers in event order and record each draw for the
// host, materials keep every value and keyword set on them, and asset bundles are text files
// that list the shader names they hold.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ColorSpace { Gamma, Linear }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }

    [Flags]
    public enum DepthTextureMode { None = 0, Depth = 1 }

    // One draw a camera ran: at which event, from which buffer, with which material and pass.
    public struct Draw
    {
        public Camera Camera;
        public CameraEvent Event;
        public string Buffer;
        public Material Material;
        public float PassMode;
    }

    public static partial class Host
    {
        // What the cameras drew in the last frame.
        public static readonly List<Draw> Draws = new List<Draw>();
    }

    public sealed class Camera : Behaviour
    {
        public enum MonoOrStereoscopicEye { Mono }

        public float fieldOfView = 60, aspect = 1;
        public DepthTextureMode depthTextureMode;
        readonly SortedDictionary<CameraEvent, List<CommandBuffer>> buffers =
            new SortedDictionary<CameraEvent, List<CommandBuffer>>();

        public static Camera[] allCameras =>
            GameObject.Scene.SelectMany(g => g.components.OfType<Camera>()).Where(c => c.enabled).ToArray();

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!buffers.TryGetValue(evt, out var list)) buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (buffers.TryGetValue(evt, out var list)) list.Remove(buffer);
        }

        // Corner directions in camera space at distance z, in the order top-left, bottom-left,
        // bottom-right, top-right; fieldOfView is the vertical angle in degrees.
        public void CalculateFrustumCorners(Rect viewport, float z, MonoOrStereoscopicEye eye, Vector3[] outCorners)
        {
            var h = z * (float)Math.Tan(fieldOfView * Math.PI / 360);
            var w = h * aspect;
            float left = w * (2 * viewport.x - 1), right = w * (2 * (viewport.x + viewport.width) - 1);
            float bottom = h * (2 * viewport.y - 1), top = h * (2 * (viewport.y + viewport.height) - 1);
            outCorners[0] = new Vector3(left, top, z);
            outCorners[1] = new Vector3(left, bottom, z);
            outCorners[2] = new Vector3(right, bottom, z);
            outCorners[3] = new Vector3(right, top, z);
        }

        internal void Render()
        {
            foreach (var evt in buffers)
                foreach (var buffer in evt.Value)
                    foreach (var d in buffer.draws)
                    {
                        d.properties.floats.TryGetValue("_PassMode", out var pass);
                        Host.Draws.Add(new Draw
                        {
                            Camera = this, Event = evt.Key, Buffer = buffer.name, Material = d.material, PassMode = pass,
                        });
                    }
        }
    }

    public class Material : Object
    {
        // Every value set, by name (arrays are copied), and the enabled keywords.
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public readonly HashSet<string> Keywords = new HashSet<string>();
        public Shader shader { get; }

        public Material(Shader shader) { this.shader = shader; }

        public void SetInt(string name, int value) => Values[name] = value;
        public void SetFloat(string name, float value) => Values[name] = value;
        public void SetVector(string name, Vector4 value) => Values[name] = value;
        public void SetVectorArray(string name, Vector4[] values) => Values[name] = values.Clone();
        public void EnableKeyword(string keyword) => Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => Keywords.Remove(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public void SetFloat(string name, float value) => floats[name] = value;
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices;
        public int[] triangles;
        public Bounds bounds;
    }

    public sealed class Shader : Object { }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D { name = "white" };
    }

    public sealed class AssetBundle : Object
    {
        string[] shaderNames;

        // Null when the file is missing; otherwise each non-empty line names a shader.
        public static AssetBundle LoadFromFile(string path) => File.Exists(path)
            ? new AssetBundle { shaderNames = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray() }
            : null;

        public T[] LoadAllAssets<T>() where T : Object => typeof(T) == typeof(Shader)
            ? shaderNames.Select(n => (T)(Object)new Shader { name = n }).ToArray()
            : new T[0];

        public void Unload(bool unloadAllLoadedObjects) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent
    {
        AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeForwardAlpha,
        AfterForwardAlpha, BeforeImageEffects, AfterImageEffects, AfterEverything,
    }

    public sealed class CommandBuffer
    {
        internal readonly List<(Material material, MaterialPropertyBlock properties)> draws =
            new List<(Material, MaterialPropertyBlock)>();
        public string name { get; set; }

        public void Clear() => draws.Clear();
        public void Release() => draws.Clear();

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass,
            MaterialPropertyBlock properties) => draws.Add((material, properties));
    }
}
