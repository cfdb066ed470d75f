// Stand-in for the engine's rendering (UnityEngine: Camera, Canvas, renderers, Mesh, Material, Shader, GL,
// GeometryUtility; UnityEngine.Rendering: CommandBuffer and enums). Nothing is drawn: cameras keep their settings and
// attached command buffers, and command buffers record every DrawMesh so the host can show what would be drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, Reflection = 8 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredShading = 3 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Camera : Behaviour
    {
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f);
        public RenderTexture targetTexture;
        /// <summary>
        /// aspect stays at 16:9 here; the engine derives it from the render target's width and
        /// height unless it is set.
        /// </summary>
        public float depth, nearClipPlane = 0.3f, farClipPlane = 1000f, fieldOfView = 60f, aspect = 16f / 9f;
        public CameraType cameraType = CameraType.Game;
        public RenderingPath renderingPath = RenderingPath.UsePlayerSettings;
        readonly List<(CameraEvent When, CommandBuffer Buffer)> buffers = new List<(CameraEvent, CommandBuffer)>();

        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None)
            .FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy && c.CompareTag("MainCamera"));

        /// <summary>
        /// Copies the listed settings but leaves the transform and the layer alone; the engine's
        /// CopyFrom also matches the other camera's transform and layer.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture; depth = other.depth; nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane; fieldOfView = other.fieldOfView; aspect = other.aspect;
            cameraType = other.cameraType; renderingPath = other.renderingPath;
        }

        // View space looks down -z: the rows are the camera's right, up and backward axes.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Vector3 p = transform.position, r = transform.rotation * new Vector3(1, 0, 0),
                    u = transform.rotation * new Vector3(0, 1, 0), f = transform.rotation * Vector3.forward;
                var m = Matrix4x4.identity;
                m.m00 = r.x; m.m01 = r.y; m.m02 = r.z; m.m03 = -Vector3.Dot(r, p);
                m.m10 = u.x; m.m11 = u.y; m.m12 = u.z; m.m13 = -Vector3.Dot(u, p);
                m.m20 = -f.x; m.m21 = -f.y; m.m22 = -f.z; m.m23 = Vector3.Dot(f, p);
                return m;
            }
        }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                float cot = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), n = nearClipPlane, f = farClipPlane;
                var m = Matrix4x4.identity;
                m.m00 = cot / aspect; m.m11 = cot; m.m22 = -(f + n) / (f - n); m.m23 = -2f * f * n / (f - n);
                m.m32 = -1f; m.m33 = 0f;
                return m;
            }
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Add((evt, buffer));
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Remove((evt, buffer));
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => buffers.Where(b => b.When == evt).Select(b => b.Buffer).ToArray();
        public int commandBufferCount => buffers.Count;
        // Stand-in: every attached buffer, in the order added (the host's `show`).
        public IEnumerable<CommandBuffer> AttachedBuffers => buffers.Select(b => b.Buffer);
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder;
    }

    public class Renderer : Component
    {
        public bool enabled = true, forceRenderingOff;
        internal virtual Mesh BoundsMesh { get { var f = GetComponent<MeshFilter>(); return f ? f.sharedMesh : null; } }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        // World AABB of the mesh's local bounds moved by the transform; a unit box at the transform without a mesh.
        public Bounds bounds
        {
            get
            {
                var mesh = BoundsMesh;
                Bounds local = mesh ? mesh.bounds : new Bounds(Vector3.zero, Vector3.one);
                var m = localToWorldMatrix;
                Vector3 c = local.center, e = local.extents, min = default, max = default;
                for (int i = 0; i < 8; i++)
                {
                    var p = m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                    min = i == 0 ? p : new Vector3(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y), Mathf.Min(min.z, p.z));
                    max = i == 0 ? p : new Vector3(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y), Mathf.Max(max.z, p.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class LineRenderer : Renderer { }
    public class TrailRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public bool updateWhenOffscreen;
        internal override Mesh BoundsMesh => sharedMesh;
        // Copies the (unanimated) mesh into `mesh`, in the renderer's local space.
        public void BakeMesh(Mesh mesh) { if (sharedMesh) mesh.CopyFrom(sharedMesh); }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
        /// <summary>
        /// The same object as sharedMesh here; in the engine, reading mesh gives the filter its own
        /// copy of the shared mesh, so edits here change every user of it.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public sealed class Mesh : Object
    {
        sealed class Sub { public int[] Indices; public MeshTopology Topology; public int BaseVertex; }
        Vector3[] verts = new Vector3[0];
        List<Sub> subs = new List<Sub>();
        IndexFormat format = IndexFormat.UInt16;
        public Bounds bounds;
        public bool isReadable { get; private set; } = true;

        public IndexFormat indexFormat { get => format; set => format = value; }
        public int vertexCount => verts.Length;
        public int subMeshCount
        {
            get => subs.Count;
            set { while (subs.Count < value) subs.Add(new Sub { Indices = new int[0] }); if (subs.Count > value) subs.RemoveRange(value, subs.Count - value); }
        }

        public Vector3[] vertices
        {
            // Gives an empty array without a message; the engine also logs an error when a
            // non-readable mesh is read.
            get => isReadable ? (Vector3[])verts.Clone() : new Vector3[0];
            set
            {
                if (format == IndexFormat.UInt16 && value.Length > 65535)
                {
                    Engine.Print("Mesh.vertices is too large: more than 65535 vertices need IndexFormat.UInt32 (" + name + ")");
                    return;
                }
                verts = (Vector3[])value.Clone();
            }
        }

        // Every triangle submesh joined, with its base vertex added.
        public int[] triangles
        {
            get => isReadable ? subs.Where(s => s.Topology == MeshTopology.Triangles).SelectMany(s => s.Indices.Select(i => i + s.BaseVertex)).ToArray() : new int[0];
            set { subs.Clear(); SetTriangles(value, 0); }
        }

        public void SetVertices(List<Vector3> list) => vertices = list.ToArray();
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            // Grows subMeshCount to fit the index; the engine refuses a submesh index past
            // subMeshCount and logs an error instead.
            if (subMeshCount <= submesh) subMeshCount = submesh + 1;
            // Indices are stored unchecked; the engine rejects indices that point past the vertex
            // range.
            subs[submesh] = new Sub { Indices = (int[])indices.Clone(), Topology = topology, BaseVertex = baseVertex };
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetIndices(int submesh, bool applyBaseVertex = true) =>
            isReadable ? subs[submesh].Indices.Select(i => applyBaseVertex ? i + subs[submesh].BaseVertex : i).ToArray() : new int[0];

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts)
            {
                min = new Vector3(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y), Mathf.Min(min.z, v.z));
                max = new Vector3(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y), Mathf.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Makes the mesh GPU-only, as the engine does: CPU reads give empty arrays, the buffers still hold the data.
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        // The vertex buffer is stream 0 holding Float32 positions only (stride 12, offset 0).
        public int GetVertexAttributeStream(VertexAttribute attr) => attr == VertexAttribute.Position ? 0 : -1;
        public int GetVertexAttributeOffset(VertexAttribute attr) => attr == VertexAttribute.Position ? 0 : -1;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => VertexAttributeFormat.Float32;
        public int GetVertexBufferStride(int stream) => stream == 0 ? 12 : 0;

        public GraphicsBuffer GetVertexBuffer(int stream)
        {
            var floats = verts.SelectMany(v => new[] { v.x, v.y, v.z }).ToArray();
            var bytes = new byte[floats.Length * 4];
            System.Buffer.BlockCopy(floats, 0, bytes, 0, bytes.Length);
            return new GraphicsBuffer(bytes, verts.Length, 12);
        }

        // Raw indices of all submeshes in order (base vertex not applied), UInt16 or UInt32 per indexFormat.
        public GraphicsBuffer GetIndexBuffer()
        {
            var all = subs.SelectMany(s => s.Indices).ToArray();
            int size = format == IndexFormat.UInt16 ? 2 : 4;
            var bytes = new byte[all.Length * size];
            for (int i = 0; i < all.Length; i++)
                if (size == 2) BitConverter.GetBytes((ushort)all[i]).CopyTo(bytes, i * 2);
                else BitConverter.GetBytes((uint)all[i]).CopyTo(bytes, i * 4);
            return new GraphicsBuffer(bytes, all.Length, size);
        }

        /// <summary>
        /// vertexCount is the whole mesh's, and there is no firstVertex or bounds; the engine
        /// reports the range of vertices the submesh uses.
        /// </summary>
        public SubMeshDescriptor GetSubMesh(int index) => new SubMeshDescriptor
        {
            topology = subs[index].Topology, indexStart = subs.Take(index).Sum(s => s.Indices.Length),
            indexCount = subs[index].Indices.Length, baseVertex = subs[index].BaseVertex, vertexCount = verts.Length
        };

        internal void CopyFrom(Mesh other)
        {
            verts = (Vector3[])other.verts.Clone(); format = other.format; bounds = other.bounds;
            subs = other.subs.Select(s => new Sub { Indices = (int[])s.Indices.Clone(), Topology = s.Topology, BaseVertex = s.BaseVertex }).ToList();
        }

        // Stand-in helper: a closed box centred on the origin (8 vertices, 12 outward-facing triangles).
        public static Mesh Box(Vector3 size)
        {
            var h = size * 0.5f;
            var mesh = new Mesh { name = "Box" };
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            mesh.vertices = v;
            // Faces -x, +x, -y, +y, -z, +z, each as two triangles wound clockwise seen from outside.
            mesh.SetTriangles(new[] { 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6 }, 0);
            return mesh;
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Knows this one name only, and any other gives null; the engine finds every shader that
        /// is included in the build.
        /// </summary>
        public static Shader Find(string name) => name == "Hidden/Internal-Colored" ? new Shader { name = name } : null;
    }

    public class Material : Object
    {
        readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        public Shader shader;
        public Color color = Color.white;
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; color = source.color; name = source.name; foreach (var e in source.ints) ints[e.Key] = e.Value; }
        public void SetInt(string property, int value) => ints[property] = value;
        public int GetInt(string property) => ints.TryGetValue(property, out var v) ? v : 0;
    }

    public class RenderTexture : Object
    {
        public int width, height, depth;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        readonly byte[] data;
        public int count { get; }
        public int stride { get; }
        internal GraphicsBuffer(byte[] data, int count, int stride) { this.data = data; this.count = count; this.stride = stride; }
        public void GetData(Array destination) =>
            System.Buffer.BlockCopy(data, 0, destination, 0, Math.Min(data.Length, System.Buffer.ByteLength(destination)));
        /// <summary>
        /// Does nothing here; the engine's Dispose releases the buffer, after which it may not be
        /// used.
        /// </summary>
        public void Dispose() { }
    }

    public static class GL
    {
        /// <summary>
        /// Returns the matrix unchanged and ignores renderIntoTexture; the engine converts it to
        /// the graphics API's conventions, such as reversed depth, and a flipped y when rendering
        /// into a texture on some APIs.
        /// </summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }

    public static class GeometryUtility
    {
        // Left, right, bottom, top, near, far; normals point into the frustum.
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            var t = camera.transform;
            Vector3 p = t.position, f = t.rotation * Vector3.forward, u = t.rotation * new Vector3(0, 1, 0), r = t.rotation * new Vector3(1, 0, 0);
            float tv = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad), th = tv * camera.aspect;
            return new[]
            {
                new Plane((r + f * th).normalized, p), new Plane((f * th - r).normalized, p),
                new Plane((u + f * tv).normalized, p), new Plane((f * tv - u).normalized, p),
                new Plane(f, p + f * camera.nearClipPlane), new Plane(f * -1f, p + f * camera.farClipPlane)
            };
        }

        // False when the box lies wholly behind any plane.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (var plane in planes)
            {
                var n = plane.normal;
                if (Vector3.Dot(n, c) + plane.distance + Mathf.Abs(n.x) * e.x + Mathf.Abs(n.y) * e.y + Mathf.Abs(n.z) * e.z < 0f) return false;
            }
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeForwardOpaque = 8, AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha, BeforeImageEffects, AfterImageEffects, AfterEverything }
    public enum BuiltinRenderTextureType { None = 0, CurrentActive = 1, CameraTarget = 2 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Metal = 16, Vulkan = 21 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum VertexAttribute { Position = 0, Normal, Tangent, Color, TexCoord0 }
    public enum VertexAttributeFormat { Float32 = 0, Float16 = 1 }

    public struct SubMeshDescriptor
    {
        public MeshTopology topology;
        public int indexStart, indexCount, baseVertex, vertexCount;
    }

    public struct RenderTargetIdentifier
    {
        public BuiltinRenderTextureType type;
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { this.type = type; }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
    }

    public class CommandBuffer : IDisposable
    {
        // Stand-in: one recorded DrawMesh; Position is the world centre of the mesh's bounds at record time.
        public sealed class DrawCall
        {
            public Mesh Mesh; public Matrix4x4 Matrix; public Material Material; public int Submesh; public Vector3 Position;
            public MeshTopology Topology; public float DepthBias;
        }

        public string name = "";
        public readonly List<DrawCall> Draws = new List<DrawCall>();
        public RenderTargetIdentifier Target;
        public Matrix4x4 View = Matrix4x4.identity, Projection = Matrix4x4.identity;
        public float DepthBias, SlopeBias;
        public bool Disposed;

        public void Clear() { Draws.Clear(); DepthBias = SlopeBias = 0f; }
        public void SetRenderTarget(RenderTargetIdentifier target) => Target = target;
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { View = view; Projection = proj; }
        public void SetGlobalDepthBias(float bias, float slopeBias) { DepthBias = bias; SlopeBias = slopeBias; }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) => DrawMesh(mesh, matrix, material, 0);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex) => Draws.Add(new DrawCall
        {
            Mesh = mesh, Matrix = matrix, Material = material, Submesh = submeshIndex, DepthBias = DepthBias,
            Position = matrix.MultiplyPoint3x4(mesh.bounds.center),
            Topology = submeshIndex < mesh.subMeshCount ? mesh.GetSubMesh(submeshIndex).topology : MeshTopology.Triangles
        });
        public void Dispose() { Clear(); Disposed = true; }
    }
}
