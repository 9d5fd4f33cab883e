// Stand-in for UnityEngine's rendering classes (the engine is not on this machine; there is no GPU):
// renderers and meshes keep their values and give world bounds; LOD groups hold no levels; shaders,
// materials, command buffers and render textures record nothing and draw nothing; an asynchronous GPU
// readback finishes at once with an error. AssetBundle.LoadFromMemory parses no real bundle: empty bytes
// give null (invalid data, as in Unity), any other bytes a bundle holding no assets.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum RenderTextureFormat { R8 = 16 }
    public enum RenderTextureReadWrite { Linear }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
        public int subMeshCount { get; set; } = 1;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        // World axis-aligned box around the local bounds (the mesh's, or the skinned renderer's localBounds).
        public Bounds bounds => World(transform, LocalBounds);
        internal virtual Bounds LocalBounds
        {
            get { MeshFilter mf = GetComponent<MeshFilter>(); return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : default; }
        }

        internal static Bounds World(Transform t, Bounds local)
        {
            Bounds w = default;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = t.TransformPoint(local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                if (i == 0) w = new Bounds(p, Vector3.zero); else w.Encapsulate(p);
            }
            return w;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Bounds localBounds { get; set; }
        internal override Bounds LocalBounds => localBounds;
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        public int lodCount => 0;
        public LOD[] GetLODs() => new LOD[0];
    }

    public class Light : Behaviour { }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private Shader() { }
        public bool isSupported => false;   // nothing can run on a GPU here
        public static int PropertyToID(string name)
        {
            lock (s_ids) { if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1; return id; }
        }
    }

    // Holds no properties: the shader would declare them, and none is ever loaded here.
    public class Material : Object
    {
        public Material(Shader shader) { }
        public bool HasProperty(int nameID) => false;
        public Texture GetTexture(int nameID) => null;
        public Vector2 GetTextureScale(int nameID) => new Vector2(1f, 1f);
        public Vector2 GetTextureOffset(int nameID) => new Vector2(0f, 0f);
        public float GetFloat(int nameID) => 0f;
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
        public void SetTexture(int nameID, Texture value) => m_values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => m_values[nameID] = value;
        public void SetFloat(int nameID, float value) => m_values[nameID] = value;
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        private static Texture2D s_white;
        private Texture2D() { }
        public static Texture2D whiteTexture => s_white ?? (s_white = new Texture2D { name = "UnityWhite" });
    }

    public class RenderTexture : Texture
    {
        private RenderTexture() { }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture();
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        public static void ExecuteCommandBuffer(CommandBuffer buffer) { }
    }

    public sealed class AssetBundle : Object
    {
        private AssetBundle() { }
        public static AssetBundle LoadFromMemory(byte[] binary) => binary == null || binary.Length == 0 ? null : new AssetBundle();
        public T[] LoadAllAssets<T>() where T : Object => new T[0];
    }
}

namespace UnityEngine.Rendering
{
    public struct RenderTargetIdentifier
    {
        public static implicit operator RenderTargetIdentifier(RenderTexture tex) => default;
    }

    // Records nothing: no GPU to execute on.
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "";
        public void Clear() { }
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) { }
        public void Dispose() { }
    }

    public struct AsyncGPUReadbackRequest
    {
        public bool hasError => true;
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
            => throw new InvalidOperationException("AsyncGPUReadbackRequest: the request failed (no GPU in this stand-in)");
    }

    // Without a GPU every request fails; the callback runs at once.
    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, Action<AsyncGPUReadbackRequest> callback)
        {
            var r = new AsyncGPUReadbackRequest();
            callback?.Invoke(r);
            return r;
        }
    }
}
