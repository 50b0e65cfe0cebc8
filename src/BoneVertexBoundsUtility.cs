/*
 * Computes, for each bone in a batch, an axis-aligned box in that bone's local space that encloses
 * geometry attached or skinned to it. Points are gathered into one reusable list per bone from up
 * to three sources chosen by Flags: corners of non-skinned renderers under the bone, skinned
 * vertices whose weight for the bone reaches a threshold (computed in a Burst parallel job), and a
 * constraint stage that receives the flags with the constraint bit cleared. Each list is then
 * folded into a Bounds with a minimum size. All buffers are static and shared, so calls must not
 * overlap or run on several threads at once.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Animations;

namespace RENDAREN.FingerPen
{
    public static partial class BoneVertexBoundsUtility
    {
        /// <summary>
        /// Profiler markers that label each stage of a batch, so renderer, skinned-mesh, constraint
        /// and job costs show up separately.
        /// </summary>
        private static readonly ProfilerMarker s_batchMarker            = new ProfilerMarker("BoneBounds.Batch");
        private static readonly ProfilerMarker s_childRendMarker        = new ProfilerMarker("BoneBounds.ChildRenderers");
        private static readonly ProfilerMarker s_skinnedMarker          = new ProfilerMarker("BoneBounds.SkinnedMesh");
        private static readonly ProfilerMarker s_constraintMarker       = new ProfilerMarker("BoneBounds.Constraints");
        private static readonly ProfilerMarker s_jobMarker              = new ProfilerMarker("BoneBounds.Job");

        /// <summary>
        /// Reusable static buffers that avoid per-call allocations; each user clears the list it
        /// needs before filling it.
        /// </summary>
        private static readonly List<SkinnedMeshRenderer>      s_smrBuf            = new List<SkinnedMeshRenderer>(32);
        private static readonly List<Renderer>                 s_rendBuf           = new List<Renderer>(32);
        private static readonly List<IConstraint>              s_constraintBuf     = new List<IConstraint>(16);
        private static readonly List<Transform>                s_constrainedBuf    = new List<Transform>(16);
        private static readonly HashSet<Transform>             s_processedSet      = new HashSet<Transform>(16);
        private static readonly List<Vector3>                  s_scratchPts        = new List<Vector3>(256);

        /// <summary>
        /// One point list per bone slot, grown by EnsurePointLists and never shrunk; slot i holds
        /// the points for bones[i] of the current batch.
        /// </summary>
        private static List<Vector3>[] s_pointLists = Array.Empty<List<Vector3>>();

        /// <summary>
        /// IsValid stays false (the default) when no point was gathered for the bone, and
        /// LocalBounds is then an empty box at the origin.
        /// </summary>
        public struct BoundsResult
        {
            public bool IsValid;
            public Bounds LocalBounds;
        }

        /// <summary>
        /// Bit flags that callers combine to choose which sources contribute points; All turns on
        /// all three.
        /// </summary>
        [Flags]
        public enum Flags
        {
            None               = 0,
            IncludeChildren    = 1 << 0,
            IncludeSkinnedMesh = 1 << 1,
            IncludeConstraints = 1 << 2,
            All                = IncludeChildren | IncludeSkinnedMesh | IncludeConstraints,
        }

        /// <summary>
        /// Runs the batch path for a single bone, allocating a one-element input array and result
        /// array on every call.
        /// </summary>
        public static BoundsResult CalculateBounds(Transform bone, float weightThreshold, Flags flags, float maxRadius = 0f)
        {
            var results = new BoundsResult[1];
            CalculateBoundsBatch(new[] { bone }, weightThreshold, flags, results, maxRadius);
            return results[0];
        }

        /// <summary>
        /// results must hold at least bones.Length entries, and entry i is written for bones[i]. A
        /// null or empty bones array returns without touching results. A maxRadius of 0 or less
        /// disables the distance filter.
        /// </summary>
        public static void CalculateBoundsBatch(Transform[] bones, float weightThreshold, Flags flags, BoundsResult[] results, float maxRadius = 0f)
        {
            if (bones == null || bones.Length == 0) return;
            using (s_batchMarker.Auto())
            {
                int boneCount = bones.Length;
                // The lists are cleared here, before any stage runs, because every stage only
                // appends to them.
                EnsurePointLists(boneCount);
                for (int i = 0; i < boneCount; i++)
                    s_pointLists[i].Clear();

                // Skinned meshes and constraints are searched only under the root of the first
                // bone, so every bone in the batch is expected to share that hierarchy.
                Transform root = bones[0].root;

                if ((flags & Flags.IncludeChildren) != 0)
                {
                    using (s_childRendMarker.Auto())
                    {
                        for (int i = 0; i < boneCount; i++)
                            CollectChildRendererPoints(bones[i], bones[i], s_pointLists[i], maxRadius);
                    }
                }

                if ((flags & Flags.IncludeSkinnedMesh) != 0)
                    GatherSkinnedMeshPointsBatched(root, bones, boneCount, weightThreshold, maxRadius);

                if ((flags & Flags.IncludeConstraints) != 0)
                    GatherConstraintPoints(root, bones, boneCount, weightThreshold, flags & ~Flags.IncludeConstraints, maxRadius);

                for (int i = 0; i < boneCount; i++)
                {
                    List<Vector3> pts = s_pointLists[i];
                    if (pts.Count == 0) { results[i] = default; continue; }

                    // Starts from the first point with zero size rather than from default Bounds,
                    // so the origin is not pulled into the box unless a point lies there.
                    var b = new Bounds(pts[0], Vector3.zero);
                    for (int j = 1; j < pts.Count; j++)
                        b.Encapsulate(pts[j]);

                    // Each axis is clamped to at least 0.01 so a flat or single-point set still
                    // gives a usable box; one point yields a 0.01 cube centred on it.
                    Vector3 sz = b.size;
                    sz.x = Mathf.Max(sz.x, 0.01f);
                    sz.y = Mathf.Max(sz.y, 0.01f);
                    sz.z = Mathf.Max(sz.z, 0.01f);
                    b.size = sz;

                    results[i] = new BoundsResult { IsValid = true, LocalBounds = b };
                }
            }
        }

        /// <summary>
        /// Adds the eight local-bounds corners of every non-skinned renderer at or under target,
        /// expressed in bone's local space. Skinned renderers are skipped because the skinned stage
        /// handles their geometry vertex by vertex.
        /// </summary>
        private static void CollectChildRendererPoints(Transform bone, Transform target, List<Vector3> dst, float maxRadius)
        {
            s_rendBuf.Clear();
            target.GetComponentsInChildren(s_rendBuf);
            // The radius is squared once so the per-corner test needs no square root; 0 means no
            // radius filter.
            float maxRadiusSq = maxRadius > 0f ? maxRadius * maxRadius : 0f;

            for (int ri = 0; ri < s_rendBuf.Count; ri++)
            {
                if (s_rendBuf[ri] is SkinnedMeshRenderer) continue;
                Renderer rend = s_rendBuf[ri];
                Bounds lb = rend.localBounds;
                Vector3 c = lb.center, e = lb.extents;
                Transform rt = rend.transform;

                AddCornerIfInRange(bone, rt, c.x - e.x, c.y - e.y, c.z - e.z, dst, maxRadiusSq);
                AddCornerIfInRange(bone, rt, c.x + e.x, c.y - e.y, c.z - e.z, dst, maxRadiusSq);
                AddCornerIfInRange(bone, rt, c.x - e.x, c.y + e.y, c.z - e.z, dst, maxRadiusSq);
                AddCornerIfInRange(bone, rt, c.x + e.x, c.y + e.y, c.z - e.z, dst, maxRadiusSq);
                AddCornerIfInRange(bone, rt, c.x - e.x, c.y - e.y, c.z + e.z, dst, maxRadiusSq);
                AddCornerIfInRange(bone, rt, c.x + e.x, c.y - e.y, c.z + e.z, dst, maxRadiusSq);
                AddCornerIfInRange(bone, rt, c.x - e.x, c.y + e.y, c.z + e.z, dst, maxRadiusSq);
                AddCornerIfInRange(bone, rt, c.x + e.x, c.y + e.y, c.z + e.z, dst, maxRadiusSq);
            }
        }

        /// <summary>
        /// Maps one corner from the renderer's local space to world space and then into the bone's
        /// local space. It drops the corner if it lies farther than the radius from the bone
        /// origin.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void AddCornerIfInRange(Transform bone, Transform rendTf, float x, float y, float z, List<Vector3> dst, float maxRadiusSq)
        {
            Vector3 p = bone.InverseTransformPoint(rendTf.TransformPoint(new Vector3(x, y, z)));
            if (maxRadiusSq > 0f && p.sqrMagnitude > maxRadiusSq) return;
            dst.Add(p);
        }

        /// <summary>
        /// Runs once per vertex. Each vertex owns BoneSlotCount consecutive entries in Results, one
        /// per matched bone; with three matched bones, vertex 5 writes entries 15, 16 and 17.
        /// </summary>
        [BurstCompile]
        private struct ProcessVerticesBatchJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<Vector3>     Vertices;
            [ReadOnly] public NativeArray<BoneWeight>  BoneWeights;
            [ReadOnly] public NativeArray<int>         BoneIndices;
            [ReadOnly] public NativeArray<Matrix4x4>   WorldToBone;
            [ReadOnly] public int                      BoneSlotCount;
            [ReadOnly] public float                    WeightThreshold;
            [ReadOnly] public float                    MaxRadiusSq;
            [ReadOnly] public Matrix4x4                MeshToWorld;
            /// <summary>
            /// The parallel-for restriction is lifted because each Execute writes a block of
            /// entries beyond its own index, and these blocks never overlap between vertices.
            /// </summary>
            [NativeDisableParallelForRestriction] public NativeArray<VertexResult> Results;

            public void Execute(int vi)
            {
                BoneWeight bw = BoneWeights[vi];
                Vector3 worldPos = MeshToWorld.MultiplyPoint3x4(Vertices[vi]);
                int resultBase = vi * BoneSlotCount;
                // For each matched bone, the weight is the sum of whichever of the vertex's four
                // influences have an index equal to that bone's index in the renderer's bone list.
                for (int b = 0; b < BoneSlotCount; b++)
                {
                    int si = BoneIndices[b];
                    float w = 0f;
                    if (bw.boneIndex0 == si) w += bw.weight0;
                    if (bw.boneIndex1 == si) w += bw.weight1;
                    if (bw.boneIndex2 == si) w += bw.weight2;
                    if (bw.boneIndex3 == si) w += bw.weight3;
                    // Every entry is written, including rejected ones, which get IsValid false so
                    // the reader skips them.
                    if (w < WeightThreshold) { Results[resultBase + b] = default; continue; }

                    // Moves the point into this bone's local space using the world-to-local matrix
                    // captured before the job.
                    Vector3 p = WorldToBone[b].MultiplyPoint3x4(worldPos);
                    if (MaxRadiusSq > 0f && p.sqrMagnitude > MaxRadiusSq) { Results[resultBase + b] = default; continue; }
                    Results[resultBase + b] = new VertexResult { Position = p, IsValid = true };
                }
            }
        }

        /// <summary>
        /// Output of the job for one vertex and one bone; IsValid false marks a rejected pair.
        /// </summary>
        private struct VertexResult
        {
            public Vector3 Position;
            public bool IsValid;
        }

        /// <summary>
        /// For each skinned renderer under root, finds which batch bones appear in its bone list
        /// and runs one vertex job covering all of them. outputSlots maps each match slot back to
        /// its batch position. With bones A, B, C and a renderer skinned only to A and C,
        /// matchCount is 2, boneIndices holds their indices in the renderer, and outputSlots is 0
        /// and 2.
        /// </summary>
        private static void GatherSkinnedMeshPointsBatched(Transform root, Transform[] bones, int boneCount, float threshold, float maxRadius)
        {
            using (s_skinnedMarker.Auto())
            {

            s_smrBuf.Clear();
            root.GetComponentsInChildren(s_smrBuf);

            // Sized to boneCount and reused across renderers; only the first matchCount entries
            // are meaningful for each renderer.
            var outputSlots   = new int[boneCount];
            var boneIndices   = new int[boneCount];
            var worldToBone   = new Matrix4x4[boneCount];

            for (int smri = 0; smri < s_smrBuf.Count; smri++)
            {
                if (s_smrBuf[smri] == null) continue;
                SkinnedMeshRenderer smr = s_smrBuf[smri];
                Mesh mesh = smr.sharedMesh;
                if (mesh == null || smr.bones == null) continue;

                Transform[] smrBones = smr.bones;
                int matchCount = 0;
                for (int b = 0; b < boneCount; b++)
                {
                    int si = Array.IndexOf(smrBones, bones[b]);
                    if (si < 0) continue;
                    outputSlots[matchCount]  = b;
                    boneIndices[matchCount]  = si;
                    worldToBone[matchCount]  = bones[b].worldToLocalMatrix;
                    matchCount++;
                }
                if (matchCount == 0) continue;

                RunVertexJob(smr, mesh, outputSlots, boneIndices, worldToBone, matchCount, threshold, maxRadius, s_pointLists);
            }

            }
        }

        /// <summary>
        /// Reads the mesh's vertices and bone weights, runs the job, and appends accepted points to
        /// outputs[outputSlots[b]]. A mesh without CPU read access is first baked into a new Mesh
        /// through a temporary SkinnedMeshRenderer. Both the baked mesh and the temporary object
        /// are destroyed in the outer finally.
        /// </summary>
        private static void RunVertexJob(SkinnedMeshRenderer smr, Mesh mesh, int[] outputSlots, int[] smrBoneIndices, Matrix4x4[] worldToBone, int matchCount, float threshold, float maxRadius, List<Vector3>[] outputs)
        {
            Mesh readMesh = mesh;
            GameObject tempGo = null;
            try
            {
                if (!mesh.isReadable)
                {
                    tempGo = new GameObject("_TempBake");
                    SkinnedMeshRenderer tempSmr = tempGo.AddComponent<SkinnedMeshRenderer>();
                    tempSmr.sharedMesh = mesh;
                    readMesh = new Mesh();
                    tempSmr.BakeMesh(readMesh);
                }

                // The mesh data snapshot is read-only and must be disposed, which the inner
                // finally does.
                Mesh.MeshDataArray meshDataArray = Mesh.AcquireReadOnlyMeshData(readMesh);
                try
                {
                    int vertexCount = meshDataArray[0].vertexCount;
                    var vertices      = new NativeArray<Vector3>(vertexCount,  Allocator.TempJob);
                    var boneWeights   = new NativeArray<BoneWeight>(vertexCount, Allocator.TempJob);
                    var boneIndicesNA = new NativeArray<int>(matchCount,        Allocator.TempJob);
                    var worldToBoneNA = new NativeArray<Matrix4x4>(matchCount,  Allocator.TempJob);
                    // Flat result buffer of vertexCount * matchCount entries; 10,000 vertices and
                    // 2 bones need 20,000.
                    var results       = new NativeArray<VertexResult>(vertexCount * matchCount, Allocator.TempJob);
                    try
                    {
                        meshDataArray[0].GetVertices(vertices);
                        boneWeights.CopyFrom(readMesh.boneWeights);
                        for (int b = 0; b < matchCount; b++)
                        {
                            boneIndicesNA[b] = smrBoneIndices[b];
                            worldToBoneNA[b] = worldToBone[b];
                        }

                        // Vertices are placed in world space using the renderer's position and
                        // rotation, but with the scale of the root bone if one is set, otherwise
                        // the renderer's own scale.
                        Transform meshSpaceRef = smr.rootBone ? smr.rootBone : smr.transform;
                        Matrix4x4 meshToWorld = Matrix4x4.TRS(smr.transform.position, smr.transform.rotation, meshSpaceRef.lossyScale);

                        var jobData = new ProcessVerticesBatchJob
                        {
                            Vertices        = vertices,
                            BoneWeights     = boneWeights,
                            BoneIndices     = boneIndicesNA,
                            WorldToBone     = worldToBoneNA,
                            BoneSlotCount   = matchCount,
                            WeightThreshold = threshold,
                            MaxRadiusSq     = maxRadius > 0f ? maxRadius * maxRadius : 0f,
                            MeshToWorld     = meshToWorld,
                            Results         = results,
                        };

                        using (s_jobMarker.Auto())
                        {
                            // Each batch holds at least 64 vertices; 10,000 vertices on 8
                            // processors gives 1,250, while 300 vertices gives 64.
                            int batchSize = Mathf.Max(64, vertexCount / SystemInfo.processorCount);
                            // Complete blocks until every vertex is done, so the results can be
                            // read right after on the main thread.
                            jobData.Schedule(vertexCount, batchSize).Complete();
                        }

                        // Results are read in vertex order, so a bone's points are appended in
                        // mesh vertex order after any points already in its list.
                        for (int vi = 0; vi < vertexCount; vi++)
                        {
                            int rb = vi * matchCount;
                            for (int b = 0; b < matchCount; b++)
                            {
                                VertexResult r = results[rb + b];
                                if (r.IsValid)
                                    outputs[outputSlots[b]].Add(r.Position);
                            }
                        }
                    }
                    finally
                    {
                        // Disposed in finally so the TempJob allocations are released even if the
                        // copy or the job throws.
                        vertices.Dispose();
                        boneWeights.Dispose();
                        boneIndicesNA.Dispose();
                        worldToBoneNA.Dispose();
                        results.Dispose();
                    }
                }
                finally
                {
                    meshDataArray.Dispose();
                }
            }
            finally
            {
                // Only a mesh created by baking is destroyed; the shared mesh passed in is left
                // untouched.
                if (!mesh.isReadable && readMesh != mesh)
                    UnityEngine.Object.Destroy(readMesh);
                if (tempGo != null)
                    UnityEngine.Object.Destroy(tempGo);
            }
        }

        /// <summary>
        /// Gathers skinned points for one target transform across all skinned renderers under root
        /// and appends them to dst. It collects into the shared s_constraintScratch list, cleared
        /// first, rather than into the batch point lists, leaving s_pointLists untouched.
        /// </summary>
        private static void CollectSingleBoneSkinnedPoints(Transform root, Transform target, float threshold, float maxRadius, List<Vector3> dst)
        {
            s_smrBuf.Clear();
            root.GetComponentsInChildren(s_smrBuf);

            s_constraintScratch[0].Clear();
            var outputSlots = new int[] { 0 };
            var boneIdx     = new int[1];
            Matrix4x4[] wtb = { target.worldToLocalMatrix };

            for (int smri = 0; smri < s_smrBuf.Count; smri++)
            {
                SkinnedMeshRenderer smr = s_smrBuf[smri];
                Mesh mesh = smr.sharedMesh;
                if (mesh == null || smr.bones == null) continue;
                int si = Array.IndexOf(smr.bones, target);
                if (si < 0) continue;
                boneIdx[0] = si;
                wtb[0]     = target.worldToLocalMatrix;
                RunVertexJob(smr, mesh, outputSlots, boneIdx, wtb, 1, threshold, maxRadius, s_constraintScratch);
            }

            List<Vector3> results = s_constraintScratch[0];
            for (int i = 0; i < results.Count; i++)
                dst.Add(results[i]);
        }

        /// <summary>
        /// A one-element array, so the single-bone path can reuse RunVertexJob, which writes to
        /// outputs[outputSlots[b]] with slot 0.
        /// </summary>
        private static readonly List<Vector3>[] s_constraintScratch = new[] { new List<Vector3>(256) };

        /// <summary>
        /// Grows the per-bone list array to at least boneCount. Existing lists are copied so they
        /// keep their capacity, and only new slots get fresh lists; growing from 4 to 6 adds lists
        /// at 4 and 5.
        /// </summary>
        private static void EnsurePointLists(int boneCount)
        {
            if (s_pointLists.Length >= boneCount) return;
            var old = s_pointLists;
            s_pointLists = new List<Vector3>[boneCount];
            Array.Copy(old, s_pointLists, old.Length);
            for (int i = old.Length; i < boneCount; i++)
                s_pointLists[i] = new List<Vector3>(256);
        }
    }
}
