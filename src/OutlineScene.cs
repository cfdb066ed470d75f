using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RepoPvp;

/// <summary>
/// Draws the monster view into a camera command buffer: a black depth fill of nearby world
/// geometry, white pulse edges, and cyan echoes for heard impacts. Owns every mesh and material it
/// creates until Dispose.
/// </summary>
internal sealed class OutlineScene : IDisposable
{
    private readonly Camera camera;
    private readonly CommandBuffer commands = new() { name = "Monster echolocation" };
    private readonly Material black;
    private readonly Dictionary<Mesh, Mesh> edges = [];
    private readonly Dictionary<Mesh, (Vector3[] Vertices, int[] Indices)> lineData = [];
    private readonly Dictionary<SkinnedMeshRenderer, Mesh> skins = [];
    private readonly Material white;
    private readonly Material cyan;
    private readonly Mesh soundMarker;
    private readonly List<Echo> echoes = [];
    private Renderer[] scene = [];
    private readonly List<Mesh> transient = [];
    private float nextScan;
    private bool attached;

    internal int VisibleMeshes { get; private set; }
    internal int LineDraws { get; private set; }
    internal bool PulseActive { get; private set; }
    internal float MaxPulseVertexDistance { get; private set; }
    internal int PulseSegments { get; private set; }
    internal int EchoCount => this.echoes.Count;

    internal OutlineScene(Camera camera)
    {
        this.camera = camera;
        var shader = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Unlit/Color");
        if (!shader)
        {
            throw new InvalidOperationException("The game has no Unlit/Color shader for echolocation.");
        }

        this.black = new Material(shader) { color = Color.black, hideFlags = HideFlags.HideAndDontSave };
        this.white = new Material(shader) { color = Color.white, hideFlags = HideFlags.HideAndDontSave };
        this.cyan = new Material(shader) { color = new Color(0.10f, 0.85f, 1f), hideFlags = HideFlags.HideAndDontSave };
        foreach (var material in new[] { this.black, this.white, this.cyan })
        {
            material.SetInt("_SrcBlend", (int)BlendMode.One);
            material.SetInt("_DstBlend", (int)BlendMode.Zero);
            material.SetInt("_Cull", (int)CullMode.Off);
            material.SetInt("_ZWrite", 1);
            material.SetInt("_ZTest", (int)CompareFunction.LessEqual);
        }

        // Cyan echoes neither write nor test depth, so a heard source stays visible through walls
        // and the black fill.
        this.cyan.SetInt("_ZWrite", 0);
        this.cyan.SetInt("_ZTest", (int)CompareFunction.Always);
        var vertices = new List<Vector3>();
        var indices = new List<int>();
        // Builds three rings of 24 segments with radius 0.25, one on each axis plane: 72 vertices
        // and 144 line indices. (step + 1) % 24 closes each ring.
        for (var plane = 0; plane < 3; plane++)
        {
            for (var step = 0; step < 24; step++)
            {
                var angle = step * Mathf.PI * 2f / 24f;
                var x = Mathf.Cos(angle) * 0.25f;
                var y = Mathf.Sin(angle) * 0.25f;
                vertices.Add(plane switch
                {
                    0 => new Vector3(x, y, 0f),
                    1 => new Vector3(x, 0f, y),
                    _ => new Vector3(0f, x, y),
                });
                indices.Add(plane * 24 + step);
                indices.Add(plane * 24 + (step + 1) % 24);
            }
        }

        this.soundMarker = new Mesh { name = "Heard impact outline", hideFlags = HideFlags.HideAndDontSave };
        this.soundMarker.SetVertices(vertices);
        this.soundMarker.SetIndices(indices.ToArray(), MeshTopology.Lines, 0);
    }

    internal void Heard(Vector3 position, float remaining = ControlRules.EchoDuration)
    {
        Renderer[] target = null;
        // Only sources within 1.7 of the impact can claim it. Items are checked after players and
        // replace one only when strictly closer.
        var nearest = 1.7f;
        if (GameDirector.instance)
        {
            foreach (var player in GameDirector.instance.PlayerList)
            {
                if (!player || TeamBodies.IsMonster(player))
                {
                    continue;
                }

                // Impacts are heard from the hunter's body. Do not identify the
                // source by the position of the camera-attached cosmetic head.
                var distance = Vector3.Distance(player.transform.position + Vector3.up * 0.2f, position);
                if (player.PlayerVisionTarget && player.PlayerVisionTarget.VisionTransform)
                {
                    distance = Mathf.Min(distance, Vector3.Distance(player.PlayerVisionTarget.VisionTransform.position, position));
                }

                if (distance < nearest)
                {
                    nearest = distance;
                    target = player.playerAvatarVisuals
                        ? player.playerAvatarVisuals.GetComponentsInChildren<Renderer>()
                        : player.GetComponentsInChildren<Renderer>();
                }
            }
        }

        foreach (var collider in Physics.OverlapSphere(position, 1.5f, ~0, QueryTriggerInteraction.Ignore))
        {
            var item = collider.GetComponentInParent<PhysGrabObject>();
            if (!item || item.GetComponentInParent<EnemyParent>())
            {
                continue;
            }

            var distance = Vector3.Distance(collider.ClosestPoint(position), position);
            if (distance < nearest)
            {
                nearest = distance;
                target = item.GetComponentsInChildren<Renderer>();
            }
        }

        if (remaining > 0f)
        {
            // Calls with remaining at or below zero still search but add no echo. Otherwise the
            // lifetime is capped at 2 seconds of unscaled time.
            this.echoes.Add(new()
            {
                Position = position,
                Renderers = target ?? [],
                Until = Time.unscaledTime + Mathf.Min(remaining, ControlRules.EchoDuration)
            });
        }

        // Keeps at most 64 echoes by dropping the oldest.
        if (this.echoes.Count > 64)
        {
            this.echoes.RemoveAt(0);
        }
    }

    internal void ResetEchoes() => this.echoes.Clear();

    internal void Tick(bool active, Transform ownBody, int worldMask, bool pulse)
    {
        this.commands.Clear();
        this.VisibleMeshes = this.LineDraws = 0;
        this.PulseActive = active && pulse;
        this.MaxPulseVertexDistance = 0f;
        this.PulseSegments = 0;
        // Meshes built last frame are destroyed only now. The command buffer filled in the
        // previous Tick drew them after that Tick returned.
        foreach (var mesh in this.transient) if (mesh) UnityEngine.Object.Destroy(mesh);
        this.transient.Clear();
        if (active && !this.attached)
        {
            // Attaches and detaches only when the active state changes, so the buffer is never
            // added twice.
            this.camera.AddCommandBuffer(CameraEvent.BeforeImageEffects, this.commands);
            this.attached = true;
        }
        else if (!active && this.attached)
        {
            this.camera.RemoveCommandBuffer(CameraEvent.BeforeImageEffects, this.commands);
            this.attached = false;
        }
        if (!active)
        {
            return;
        }

        this.commands.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
        this.commands.SetViewProjectionMatrices(this.camera.worldToCameraMatrix, GL.GetGPUProjectionMatrix(this.camera.projectionMatrix, false));
        // Rescans every renderer once per unscaled second rather than every frame. Renderers
        // created in between show up at the next scan.
        if (Time.unscaledTime >= this.nextScan)
        {
            this.nextScan = Time.unscaledTime + 1f;
            this.scene = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None);
            // Skinned renderers destroyed since the last scan give back their baked meshes.
            foreach (var pair in new List<KeyValuePair<SkinnedMeshRenderer, Mesh>>(this.skins))
            {
                if (pair.Key) continue;
                if (pair.Value) UnityEngine.Object.Destroy(pair.Value);
                this.skins.Remove(pair.Key);
            }
        }

        var planes = GeometryUtility.CalculateFrustumPlanes(this.camera);
        var visible = new List<Renderer>();
        // The fill is pushed back in depth and the lines pulled forward, so edges that lie exactly
        // on a filled face pass LessEqual instead of flickering.
        this.commands.SetGlobalDepthBias(1f, 1f);
        foreach (var renderer in this.scene)
        {
            if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy || renderer is ParticleSystemRenderer or LineRenderer or TrailRenderer || (worldMask & (1 << renderer.gameObject.layer)) == 0 || renderer.GetComponentInParent<PlayerAvatar>() || renderer.GetComponentInParent<PlayerAvatarVisuals>() || renderer.GetComponentInParent<EnemyParent>())
            {
                continue;
            }

            if (ownBody && renderer.transform.IsChildOf(ownBody))
            {
                continue;
            }

            // 625 is 25 squared, so only bounds within 25 units of the camera are filled.
            if (renderer.bounds.SqrDistance(this.camera.transform.position) > 625f || !GeometryUtility.TestPlanesAABB(planes, renderer.bounds))
            {
                continue;
            }

            visible.Add(renderer);
            this.VisibleMeshes++;
            this.Draw(renderer, this.black, false);
        }

        this.commands.SetGlobalDepthBias(0f, 0f);
        if (pulse)
        {
            this.commands.SetGlobalDepthBias(-1f, -1f);
            foreach (var renderer in visible)
            {
                if (renderer.GetComponentInParent<PlayerAvatar>() || renderer.GetComponentInParent<EnemyParent>())
                {
                    continue;
                }

                // The pulse outlines only renderers whose bounds come within its radius.
                if (renderer.bounds.SqrDistance(this.camera.transform.position) > ControlRules.PulseRadius * ControlRules.PulseRadius)
                {
                    continue;
                }

                this.Draw(renderer, this.white, true);
            }

            this.commands.SetGlobalDepthBias(0f, 0f);
        }

        // Expired echoes are removed before drawing, so none is shown past its Until time.
        this.echoes.RemoveAll(echo => Time.unscaledTime >= echo.Until);
        foreach (var echo in this.echoes)
        {
            this.commands.SetGlobalDepthBias(-1f, -1f);
            var before = this.LineDraws;
            foreach (var renderer in echo.Renderers)
            {
                if (renderer && renderer.enabled && renderer.gameObject.activeInHierarchy)
                {
                    this.Draw(renderer, this.cyan, true);
                }
            }

            // Some impacts generate a loud sound before the referenced object
            // produces a renderable mesh. Still show the heard direction instead
            // of discarding the clue because one material is unavailable.
            if (this.LineDraws == before)
            {
                this.commands.DrawMesh(this.soundMarker, Matrix4x4.TRS(echo.Position, Quaternion.identity, Vector3.one), this.cyan);
                this.LineDraws++;
            }

            this.commands.SetGlobalDepthBias(0f, 0f);
        }
    }

    private void Draw(Renderer renderer, Material material, bool outline)
    {
        Mesh mesh = null;
        if (renderer is SkinnedMeshRenderer skinned)
        {
            if (!this.skins.TryGetValue(skinned, out mesh))
            {
                mesh = new Mesh();
                this.skins[skinned] = mesh;
            }

            // The pose changes each frame, so the bake reuses one mesh per renderer. Its edges are
            // rebuilt every call and are destroyed on the next Tick.
            skinned.BakeMesh(mesh);
            if (outline)
            {
                var lines = BuildEdges(mesh);
                if (material == this.white)
                {
                    // Not cached, because the source line mesh is destroyed on the next Tick and a
                    // key on it would go stale.
                    this.DrawNearby(lines, renderer.localToWorldMatrix, false);
                }
                else
                {
                    this.commands.DrawMesh(lines, renderer.localToWorldMatrix, material);
                    this.LineDraws++;
                }

                this.transient.Add(lines);
                return;
            }
        }
        else if (renderer.TryGetComponent<MeshFilter>(out var filter))
        {
            mesh = filter.sharedMesh;
        }

        if (!mesh)
        {
            return;
        }

        if (outline)
        {
            if (!this.edges.TryGetValue(mesh, out var lines))
            {
                try
                {
                    lines = BuildEdges(mesh);
                }
                catch (Exception error)
                {
                    Plugin.Instance?.Report("Cannot read outline mesh " + mesh.name + ": " + error.Message);
                    // A failed build is cached as null, so each mesh is reported once and never
                    // retried. It then draws nothing in outline passes.
                    lines = null;
                }

                this.edges[mesh] = lines;
            }

            if (lines)
            {
                if (material == this.white)
                {
                    this.DrawNearby(lines, renderer.localToWorldMatrix, true);
                }
                else
                {
                    this.commands.DrawMesh(lines, renderer.localToWorldMatrix, material);
                    this.LineDraws++;
                }

                return;
            }
        }
        else
        {
            for (var submesh = 0; submesh < mesh.subMeshCount; submesh++)
            {
                this.commands.DrawMesh(mesh, renderer.localToWorldMatrix, material, submesh);
            }
        }
    }

    private void DrawNearby(Mesh source, Matrix4x4 transform, bool cache)
    {
        if (!this.lineData.TryGetValue(source, out var data))
        {
            // Reads only submesh 0, which is where BuildEdges puts every line.
            data = (source.vertices, source.GetIndices(0));
            if (cache) this.lineData[source] = data;
        }

        var vertices = new List<Vector3>();
        var eye = this.camera.transform.position;

        for (var index = 0; index + 1 < data.Indices.Length; index += 2)
        {
            var from = transform.MultiplyPoint3x4(data.Vertices[data.Indices[index]]);
            var to = transform.MultiplyPoint3x4(data.Vertices[data.Indices[index + 1]]);
            var fromOffset = from - eye;
            var delta = to - from;
            // A segment is kept only where ControlRules.ClipPingSegment accepts it, and is then
            // redrawn between the returned fractions of its length. For example, 0.25 and 1 keep
            // the last three quarters.
            if (!ControlRules.ClipPingSegment(fromOffset.sqrMagnitude, delta.sqrMagnitude,
                    Vector3.Dot(fromOffset, delta), out var nearEdge, out var farEdge))
            {
                continue;
            }

            var displayedFrom = from + delta * nearEdge;
            var displayedTo = from + delta * farEdge;
            vertices.Add(displayedFrom);
            vertices.Add(displayedTo);
            this.MaxPulseVertexDistance = Mathf.Max(this.MaxPulseVertexDistance,
                (displayedFrom - eye).magnitude, (displayedTo - eye).magnitude);
            this.PulseSegments++;
        }

        if (vertices.Count == 0)
        {
            return;
        }

        // Vertices are already in world space, so this mesh is drawn with the identity matrix.
        // 32-bit indices allow more than 65535 vertices.
        var lines = new Mesh { name = "Nearby ping edges", indexFormat = IndexFormat.UInt32, hideFlags = HideFlags.HideAndDontSave };
        lines.SetVertices(vertices);
        var indices = new int[vertices.Count];
        for (var index = 0; index < indices.Length; index++)
        {
            indices[index] = index;
        }

        lines.SetIndices(indices, MeshTopology.Lines, 0);
        lines.RecalculateBounds();
        this.commands.DrawMesh(lines, Matrix4x4.identity, this.white);
        this.LineDraws++;
        this.transient.Add(lines);
    }

    // Merge duplicates on an exact grid, hide only edges shared by coplanar
    // triangles, and keep the rest as real silhouette/interior lines.
    private static Mesh BuildEdges(Mesh source)
    {
        Vector3[] vertices;
        int[] triangles;
        if (source.isReadable)
        {
            vertices = source.vertices;
            triangles = source.triangles;
        }
        else
        {
            // Meshes that are not readable on the CPU are read back from the GPU vertex buffer.
            // Only Float32 positions can be decoded.
            var stream = source.GetVertexAttributeStream(VertexAttribute.Position);
            var stride = source.GetVertexBufferStride(stream);
            var offset = source.GetVertexAttributeOffset(VertexAttribute.Position);
            if (source.GetVertexAttributeFormat(VertexAttribute.Position) != VertexAttributeFormat.Float32)
            {
                throw new NotSupportedException("Vertex position format " + source.GetVertexAttributeFormat(VertexAttribute.Position));
            }

            using (var buffer = source.GetVertexBuffer(stream))
            {
                // Rounds the byte count up to whole 4-byte words: 3 vertices at stride 14 is 42
                // bytes, which reads 11 words.
                var words = new uint[(source.vertexCount * stride + 3) / 4];
                buffer.GetData(words);
                var bytes = new byte[words.Length * 4];
                Buffer.BlockCopy(words, 0, bytes, 0, bytes.Length);
                vertices = new Vector3[source.vertexCount];
                for (var index = 0; index < vertices.Length; index++)
                {
                    var item = index * stride + offset;
                    vertices[index] = new(BitConverter.ToSingle(bytes, item),
                        BitConverter.ToSingle(bytes, item + 4), BitConverter.ToSingle(bytes, item + 8));
                }
            }

            using (var buffer = source.GetIndexBuffer())
            {
                int[] raw;
                if (source.indexFormat == IndexFormat.UInt16)
                {
                    var data = new ushort[buffer.count];
                    buffer.GetData(data);
                    raw = Array.ConvertAll(data, index => (int)index);
                }
                else
                {
                    var data = new uint[buffer.count];
                    buffer.GetData(data);
                    // checked throws instead of wrapping for indices above int.MaxValue. The
                    // cached-mesh caller catches the exception and reports it.
                    raw = Array.ConvertAll(data, index => checked((int)index));
                }

                var collected = new List<int>();
                for (var submesh = 0; submesh < source.subMeshCount; submesh++)
                {
                    var description = source.GetSubMesh(submesh);
                    if (description.topology != MeshTopology.Triangles)
                    {
                        continue;
                    }

                    for (var index = description.indexStart; index < description.indexStart + description.indexCount; index++)
                    {
                        // Only triangle submeshes are read, and baseVertex is added so the indices
                        // address the shared vertex buffer.
                        collected.Add(description.baseVertex + raw[index]);
                    }
                }

                triangles = collected.ToArray();
            }
        }

        var welded = new Dictionary<Vector3Int, int>();
        var weldedVertices = new int[vertices.Length];
        for (var index = 0; index < vertices.Length; index++)
        {
            // Welds on a 0.0001 grid: x = 0.12344 rounds to key 1234 and 0.12346 to 1235. Two
            // positions closer than a grid step can still land in different cells and stay
            // separate.
            var scaled = vertices[index] * 10000f;
            var key = new Vector3Int(Mathf.RoundToInt(scaled.x), Mathf.RoundToInt(scaled.y), Mathf.RoundToInt(scaled.z));
            if (!welded.TryGetValue(key, out var vertex))
            {
                // The first vertex in a cell represents the whole cell. The result keeps the
                // unwelded vertex array, so line indices point at that first vertex's exact
                // position.
                vertex = index;
                welded[key] = vertex;
            }

            weldedVertices[index] = vertex;
        }

        var normals = new Dictionary<ulong, Vector3>();
        var visible = new HashSet<ulong>();

        void AddEdge(int a, int b, Vector3 normal)
        {
            // Packs the edge as lower index in the high 32 bits and higher index in the low 32
            // bits, so both directions give one key: edge (7, 3) and edge (3, 7) both become 3 <<
            // 32 | 7.
            var key = ((ulong)(uint)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
            if (!normals.TryGetValue(key, out var existing))
            {
                normals[key] = normal;
                visible.Add(key);
            }
            else if (Vector3.Dot(existing, normal) > 0.9f)
            {
                // Only a shared coplanar boundary is implementation-only.
                visible.Remove(key);
            }
            else
            {
                // Do not erase a non-manifold wall/interior corner.
                visible.Add(key);
            }
        }

        for (var index = 0; index + 2 < triangles.Length; index += 3)
        {
            var a = weldedVertices[triangles[index]];
            var b = weldedVertices[triangles[index + 1]];
            var c = weldedVertices[triangles[index + 2]];
            // Triangles that collapse after welding have no usable normal and would add
            // zero-length edges.
            if (a == b || b == c || a == c)
            {
                continue;
            }

            var normal = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]).normalized;
            AddEdge(a, b, normal);
            AddEdge(b, c, normal);
            AddEdge(c, a, normal);
        }

        var result = new List<int>(visible.Count * 2);
        foreach (var key in visible)
        {
            result.Add((int)(key >> 32));
            result.Add((int)(key & 0xffffffff));
        }

        // The index format is set before assigning vertices, so vertex arrays above 65535 are
        // accepted.
        var lines = new Mesh { name = "PvP outline " + source.name, indexFormat = IndexFormat.UInt32, hideFlags = HideFlags.HideAndDontSave };
        lines.vertices = vertices;
        lines.SetIndices(result.ToArray(), MeshTopology.Lines, 0);
        lines.RecalculateBounds();
        return lines;
    }

    private sealed class Echo
    {
        internal Renderer[] Renderers;
        internal Vector3 Position;
        internal float Until;
    }

    public void Dispose()
    {
        // Removes the buffer only if it was attached and the camera still exists. lineData holds
        // plain arrays, so it only needs clearing.
        if (this.attached && this.camera)
        {
            this.camera.RemoveCommandBuffer(CameraEvent.BeforeImageEffects, this.commands);
        }

        this.commands.Dispose();
        foreach (var mesh in this.edges.Values)
        {
            if (mesh) UnityEngine.Object.Destroy(mesh);
        }

        foreach (var mesh in this.skins.Values)
        {
            if (mesh) UnityEngine.Object.Destroy(mesh);
        }

        foreach (var mesh in this.transient)
        {
            if (mesh) UnityEngine.Object.Destroy(mesh);
        }

        this.edges.Clear();
        this.lineData.Clear();
        this.skins.Clear();
        this.transient.Clear();
        this.echoes.Clear();
        UnityEngine.Object.Destroy(this.black);
        UnityEngine.Object.Destroy(this.white);
        UnityEngine.Object.Destroy(this.cyan);
        UnityEngine.Object.Destroy(this.soundMarker);
    }
}
