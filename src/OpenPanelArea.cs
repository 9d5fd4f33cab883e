using System;
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace ElmeLix
{
    // How open a box collider's face is, rendered rather than computed. The meshes of
    // the piece are drawn with their own alpha test into a small target. The view looks
    // along the collider's thinnest axis. The share of pixels left uncovered is how much
    // of the face is a hole. Each kind of face is measured once and the result kept, and
    // the picture comes back by asynchronous GPU readback.
    internal static class OpenPanelArea
    {
        private static readonly Dictionary<string, float> Measured = new Dictionary<string, float>();
        /// <summary>
        /// Keys queued or awaiting readback; a key leaves again on failure so it can be asked once
        /// more.
        /// </summary>
        private static readonly HashSet<string> Asked = new HashSet<string>();
        private static readonly Queue<Job> Waiting = new Queue<Job>();
        private static readonly List<BoxCollider> Boxes = new List<BoxCollider>();
        private static readonly List<Renderer> Drawn = new List<Renderer>();
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int MainTexStId = Shader.PropertyToID("_MainTex_ST");
        private static readonly int CutoffId = Shader.PropertyToID("_Cutoff");
        private static Shader s_shader;
        private static Material s_material;
        private static CommandBuffer s_cb;

        /// <summary>
        /// 16384 pixels, each 1/16384 of the face.
        /// </summary>
        private const int Size = 128;
        /// <summary>
        /// Trimmed from every edge: a face narrower than 0.2 m counts as solid.
        /// </summary>
        private const float Inset = 0.1f;
        /// <summary>
        /// Below this the face is closed: 327 or fewer uncovered pixels out of 16384.
        /// </summary>
        private const float MinOpen = 0.02f;
        private const float DepthMargin = 0.05f;
        /// <summary>
        /// At most this many measurements are started per Step.
        /// </summary>
        private const int PerFrame = 4;

        private struct Job { internal Piece Piece; internal BoxCollider Box; internal string Key; }

        // The coverage shader comes from the embedded asset bundle; measuring needs it to
        // be supported and asynchronous GPU readback to be available.
        internal static void Load()
        {
            using (Stream b = typeof(OpenPanelArea).Assembly.GetManifestResourceStream("wireacoustics.bundle"))
            {
                if (b == null)
                    return;
                // LoadFromMemory takes a byte array, so the resource is copied whole first.
                MemoryStream ms = new MemoryStream();
                b.CopyTo(ms);
                AssetBundle bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                if (bundle == null)
                    return;
                foreach (Shader s in bundle.LoadAllAssets<Shader>())
                    if (s.name == "Hidden/WireAcousticCoverage")
                        s_shader = s;
            }
            // Without the material, Of always answers 0.
            if (s_shader != null && s_shader.isSupported && SystemInfo.supportsAsyncGPUReadback)
            {
                s_material = new Material(s_shader) { hideFlags = HideFlags.HideAndDontSave };
            }
        }

        // The openness of one box collider's face, 0 until a picture of it is in; the
        // first request queues the measurement.
        internal static float Of(Piece p, Collider c)
        {
            if (s_material == null || p == null || !(c is BoxCollider box))
                return 0f;

            string key = KeyOf(p, box);
            if (key == null)
                return 0f;
            if (Measured.TryGetValue(key, out float known))
                return known;
            // A key already queued or in flight is not queued twice.
            if (Asked.Add(key))
                Waiting.Enqueue(new Job { Piece = p, Box = box, Key = key });
            return 0f;
        }

        // One kind of face, one measurement: the piece's name with the collider's position
        // among its box colliders, so every copy of the same piece measures once.
        private static string KeyOf(Piece p, BoxCollider box)
        {
            p.GetComponentsInChildren(true, Boxes);
            int i = Boxes.IndexOf(box);
            Boxes.Clear();
            if (i < 0)
                return null;
            string piece = p.gameObject.name;
            // Copies share the name without "(Clone)", seven characters, so "Wall(Clone)" and
            // "Wall" both key as "Wall#0".
            if (piece.EndsWith("(Clone)", StringComparison.Ordinal))
                piece = piece.Substring(0, piece.Length - 7);
            return piece + "#" + i;
        }

        internal static void Step()
        {
            if (Waiting.Count == 0)
                return;
            for (int n = 0; n < PerFrame && Waiting.Count > 0; n++)
            {
                Job job = Waiting.Dequeue();
                // A destroyed piece or a failed measurement frees the key for a later request.
                if (job.Piece == null || job.Box == null || !Measure(job))
                    Asked.Remove(job.Key);
            }
        }

        // Draws the piece seen straight at the collider's largest face, clipped to that face
        // and a little in from its edges. A face too small to inset, or a piece with nothing
        // to draw, counts as solid.
        private static bool Measure(Job j)
        {
            Transform t = j.Box.transform;
            Vector3 scale = t.lossyScale;
            Vector3 ext = Vector3.Scale(j.Box.size,
                new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            // The thinnest extent is the view axis; ties go to x, then y.
            int axis = ext.x <= ext.y && ext.x <= ext.z ? 0 : ext.y <= ext.z ? 1 : 2;
            int u = (axis + 1) % 3, v = (axis + 2) % 3;
            Vector3 right = t.rotation * Axis(u);
            Vector3 up = t.rotation * Axis(v);
            Vector3 back = t.rotation * Axis(axis);
            // A face of 2 by 1 m gives half sizes of 0.9 and 0.4.
            float halfW = ext[u] * 0.5f - Inset, halfH = ext[v] * 0.5f - Inset;
            // The view box holds the whole thickness plus 0.05 m on each side.
            float depth = ext[axis] * 0.5f + DepthMargin;
            if (halfW <= 0f || halfH <= 0f)
            {
                Measured[j.Key] = 0f;
                return true;
            }

            // Columns are the box axes; its transpose turns world directions into box space.
            Matrix4x4 rot = new Matrix4x4(right, up, back, new Vector4(0, 0, 0, 1));
            rot.SetColumn(3, new Vector4(0f, 0f, 0f, 1f));
            Vector3 center = t.TransformPoint(j.Box.center);
            // Flips z into Unity's view space, which looks along negative z.
            Matrix4x4 view = Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * rot.transpose *
                Matrix4x4.Translate(-center);
            Matrix4x4 proj = Matrix4x4.Ortho(-halfW, halfW, -halfH, halfH, -depth, depth);

            // Only the most detailed level of a LOD group is drawn; without one, every
            // active renderer of the piece.
            Drawn.Clear();
            LODGroup lod = j.Piece.GetComponentInChildren<LODGroup>();
            if (lod != null && lod.lodCount > 0)
            {
                foreach (Renderer r in lod.GetLODs()[0].renderers)
                    if (r != null)
                        Drawn.Add(r);
            }
            else
            {
                j.Piece.GetComponentsInChildren(false, Drawn);
            }

            // One linear 8-bit channel; the temporary target is released in Read or when nothing
            // was drawn.
            RenderTexture rt = RenderTexture.GetTemporary(Size, Size, 0, RenderTextureFormat.R8, RenderTextureReadWrite.Linear);
            if (s_cb == null)
                s_cb = new CommandBuffer { name = "Wire's Acoustics: panel openness" };
            s_cb.Clear();
            s_cb.SetRenderTarget(rt);
            // Uncovered pixels stay 0.
            s_cb.ClearRenderTarget(false, true, Color.clear);
            s_cb.SetViewProjectionMatrices(view, proj);
            int drawn = 0;
            foreach (Renderer r in Drawn)
            {
                if (!(r is MeshRenderer) || !r.enabled || !r.gameObject.activeInHierarchy)
                    continue;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                Mesh m = mf != null ? mf.sharedMesh : null;
                if (m == null)
                    continue;
                Material[] mats = r.sharedMaterials;
                // Submeshes without a material, and materials without a submesh, are skipped.
                for (int i = 0; i < m.subMeshCount && i < mats.Length; i++)
                {
                    Material sm = mats[i];
                    MaterialPropertyBlock mpb = new MaterialPropertyBlock();
                    // A submesh with nothing to show alpha in is drawn solid rather than
                    // left out: it is part of the wall, not a cutout in it.
                    Texture tex = sm != null && sm.HasProperty(MainTexId) ? sm.GetTexture(MainTexId) : null;
                    mpb.SetTexture(MainTexId, tex != null ? tex : Texture2D.whiteTexture);
                    if (sm != null && sm.HasProperty(MainTexId))
                    {
                        Vector2 sc = sm.GetTextureScale(MainTexId);
                        Vector2 of = sm.GetTextureOffset(MainTexId);
                        mpb.SetVector(MainTexStId, new Vector4(sc.x, sc.y, of.x, of.y));
                    }
                    else
                        mpb.SetVector(MainTexStId, new Vector4(1f, 1f, 0f, 0f));
                    // No cutoff on the material: 0, so nothing is clipped.
                    mpb.SetFloat(CutoffId, sm != null && sm.HasProperty(CutoffId) ? sm.GetFloat(CutoffId) : 0f);
                    s_cb.DrawMesh(m, r.localToWorldMatrix, s_material, i, 0, mpb);
                    drawn++;
                }
            }
            Drawn.Clear();
            // Nothing drawn: the face counts as solid without a readback.
            if (drawn == 0)
            {
                RenderTexture.ReleaseTemporary(rt);
                Measured[j.Key] = 0f;
                return true;
            }
            Graphics.ExecuteCommandBuffer(s_cb);
            string key = j.Key;
            // The target and key are carried to the callback, which releases the target.
            AsyncGPUReadback.Request(rt, 0, req => Read(req, rt, key));
            return true;
        }

        private static void Read(AsyncGPUReadbackRequest req, RenderTexture rt, string key)
        {
            // Released before anything else, so every path frees it.
            RenderTexture.ReleaseTemporary(rt);
            if (req.hasError)
            {
                Asked.Remove(key);
                return;
            }
            NativeArray<byte> px = req.GetData<byte>();
            int covered = 0;
            for (int i = 0; i < px.Length; i++)
                if (px[i] > 127)
                    covered++;
            // Pixels above 127 are covered: 12288 covered of 16384 leaves 0.25 open.
            float open = 1f - (float)covered / px.Length;
            if (open < MinOpen)
                open = 0f;
            Measured[key] = open;
            if (open > 0f)
            {
                // A known hole changes the shape of every building already walked.
                Solids.Forget();
                Room.Invalidate();
            }
        }

        private static Vector3 Axis(int i)
        {
            return i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
        }
    }
}
