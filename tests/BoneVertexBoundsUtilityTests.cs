using System;
using UnityEngine;
using UnityEngine.Animations;
using Xunit;
using static RENDAREN.FingerPen.BoneVertexBoundsUtility;

namespace RENDAREN.FingerPen.Tests
{
    public class BoneVertexBoundsUtilityTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own root and no
        /// geometry carries over.
        /// </summary>
        private readonly Transform _root = new GameObject("Root").transform;

        private static Transform Node(string name, Transform parent, float x, float y, float z)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = new Vector3(x, y, z);
            return t;
        }

        private static T Add<T>(Transform t) where T : Component, new() => t.gameObject.AddComponent<T>();

        private static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

        private static BoneWeight W(int bone, float weight) => new BoneWeight { boneIndex0 = bone, weight0 = weight };

        /// <summary>
        /// The skin node sits under _root at the origin with no rotation or scale, so its vertices
        /// are in _root's space unless a test changes that transform.
        /// </summary>
        private SkinnedMeshRenderer Skin(Transform[] bones, Vector3[] vertices, BoneWeight[] weights)
        {
            SkinnedMeshRenderer smr = Add<SkinnedMeshRenderer>(Node("Skin", _root, 0, 0, 0));
            smr.bones = bones;
            smr.sharedMesh = new Mesh { vertices = vertices, boneWeights = weights };
            return smr;
        }

        private static void AssertBounds(BoundsResult r, Vector3 center, Vector3 size)
        {
            Assert.True(r.IsValid);
            Vector3 c = r.LocalBounds.center, s = r.LocalBounds.size;
            Assert.Equal(new[] { center.x, center.y, center.z, size.x, size.y, size.z }, new[] { c.x, c.y, c.z, s.x, s.y, s.z },
                (a, b) => Math.Abs(a - b) < 1e-4f);
        }

        [Fact]
        public void ChildRenderers_GiveTheirCornersInTheBoneSpace_LeavingSkinnedMeshes()
        {
            Transform bone = Node("Index", _root, 1, 0, 0);
            bone.localRotation = Quaternion.Euler(0, 90, 0);
            Transform tip = Node("Tip", bone, 0, 0, 2);
            tip.localRotation = Quaternion.Euler(0, 0, 90);
            Add<MeshRenderer>(tip).localBounds = new Bounds(V(0.5f, 0, 0), V(2, 1, 1));
            Add<SkinnedMeshRenderer>(tip).localBounds = new Bounds(Vector3.zero, V(100, 100, 100));

            // Tip's 90° turn about z maps the box's x range -0.5..1.5 to y and its y range ±0.5 to
            // x. Tip's offset then puts z at 2±0.5, giving center (0, 0.5, 2) and size (1, 2, 1).
            // The bone's own turn drops out in its space, and the 100-unit skinned renderer on Tip
            // must not count.
            AssertBounds(CalculateBounds(bone, 0.5f, Flags.IncludeChildren), V(0, 0.5f, 2), V(1, 2, 1));
        }

        [Fact]
        public void SkinnedMesh_TakesTheVerticesWeightedToEachBoneOfTheBatch_AtLeastTheThreshold()
        {
            Transform proximal = Node("Proximal", _root, 0, 1, 0);
            Transform distal = Node("Distal", proximal, 0, 1, 0);
            Skin(new[] { _root, proximal, distal },
                new[] { V(0, 1, 0), V(1, 1.5f, 0), V(0, 2.5f, -1), V(0, 3, 0) },
                new[]
                {
                    W(1, 1f),
                    new BoneWeight { boneIndex0 = 1, weight0 = 0.25f, boneIndex1 = 1, weight1 = 0.25f, boneIndex2 = 0, weight2 = 0.5f },
                    new BoneWeight { boneIndex0 = 1, weight0 = 0.4f, boneIndex1 = 2, weight1 = 0.6f },
                    W(2, 1f),
                });

            var results = new BoundsResult[2];
            CalculateBoundsBatch(new[] { proximal, distal }, 0.5f, Flags.IncludeSkinnedMesh, results);

            // The second vertex names proximal twice at 0.25, which together meet the threshold,
            // so (1, 0.5, 0) joins (0, 0, 0). The third vertex gives proximal only 0.4 and counts
            // for distal alone. Flat axes come out as 0.01.
            AssertBounds(results[0], V(0.5f, 0.25f, 0), V(1, 0.5f, 0.01f));
            AssertBounds(results[1], V(0, 0.75f, -0.5f), V(0.01f, 0.5f, 1));

            // The renderer's own scale counts once.
            Transform tip = Node("Tip", _root, 0, 0, 0);
            Skin(new[] { tip }, new[] { V(0, 1, 0), V(1, 0, 0) }, new[] { W(0, 1f), W(0, 1f) }).transform.localScale = V(2, 2, 2);
            // Scale 2 puts the vertices at (0, 2, 0) and (2, 0, 0); had the scale been applied
            // twice, they would reach 4.
            AssertBounds(CalculateBounds(tip, 0.5f, Flags.IncludeSkinnedMesh), V(1, 1, 0), V(2, 2, 0.01f));
        }

        [Fact]
        public void SkinnedMesh_ThatIsNotReadable_IsBakedFirst()
        {
            Transform bone = Node("Index", _root, 0, 1, 0);
            Skin(new[] { bone }, new[] { V(0, 1, 0), V(0, 2, 0) }, new[] { W(0, 1f), W(0, 1f) }).sharedMesh.UploadMeshData(true);

            AssertBounds(CalculateBounds(bone, 0.5f, Flags.IncludeSkinnedMesh), V(0, 0.5f, 0), V(0.01f, 1, 0.01f));
        }

        [Fact]
        public void Constraints_CountWhatTheBoneDrives_WithThePassedFlags()
        {
            Transform bone = Node("Index", _root, 0, 1, 0);
            Transform pen = Node("Pen", _root, 0, 1, 2);
            Add<ParentConstraint>(pen).AddSource(new ConstraintSource { sourceTransform = bone, weight = 1f });
            Add<MeshRenderer>(Node("Cap", pen, 0, 0, 1)).localBounds = new Bounds(Vector3.zero, V(1, 1, 1));
            Transform other = Node("Other", _root, 0, 0, -5);
            Add<ParentConstraint>(other).AddSource(new ConstraintSource { sourceTransform = _root, weight = 1f });
            Add<MeshRenderer>(other).localBounds = new Bounds(Vector3.zero, V(1, 1, 1));
            Skin(new[] { pen, other }, new[] { V(0, 1, 1), V(0, 0, -5) }, new[] { W(0, 1f), W(1, 1f) });

            // Cap spans z 2.5..3.5 in the bone's space, and the pen-weighted vertex sits at z 1,
            // giving z 1..3.5. Other is driven by _root, not the bone, so its geometry at z -5
            // stays out. With only the constraint flag, nothing is gathered.
            AssertBounds(CalculateBounds(bone, 0.5f, Flags.All), V(0, 0, 2.25f), V(1, 1, 2.5f));
            AssertBounds(CalculateBounds(bone, 0.5f, Flags.IncludeConstraints | Flags.IncludeChildren), V(0, 0, 3), V(1, 1, 1));
            Assert.False(CalculateBounds(bone, 0.5f, Flags.IncludeConstraints).IsValid);
        }

        [Fact]
        public void MaxRadius_DropsEveryPointFartherFromTheBone()
        {
            Transform bone = Node("Index", _root, 0, 0, 0);
            Add<MeshRenderer>(Node("Nail", bone, 0, 0, 0)).localBounds = new Bounds(V(0, 0, 0.5f), V(1, 1, 1));
            Transform pen = Node("Pen", _root, 0, 0, 5);
            Add<ParentConstraint>(pen).AddSource(new ConstraintSource { sourceTransform = bone, weight = 1f });
            Skin(new[] { bone, pen },
                new[] { V(0, 0, 0.9f), V(0, 0, 3), V(0, 0, 5), V(0, 0, -0.8f) },
                new[] { W(0, 1f), W(0, 1f), W(1, 1f), W(1, 1f) });

            // Nail corners at z 1 lie about 1.22 from the bone and drop, while those at z 0 stay.
            // The vertex (0, 0, 3) drops. The pen's vertex (0, 0, -0.8) stays, because distance
            // counts from the bone (0.8), not from the pen (5.8). That leaves z -0.8..0.9.
            AssertBounds(CalculateBounds(bone, 0.5f, Flags.All, 1f), V(0, 0, 0.05f), V(1, 1, 1.7f));
        }

        [Fact]
        public void Results_AreInvalidWithoutPoints_AndAtLeast1cmASide()
        {
            Transform empty = Node("Empty", _root, 5, 0, 0);
            Add<MeshRenderer>(Node("Dot", _root, 0, 0, 0)).localBounds = new Bounds(V(1, 2, 3), Vector3.zero);

            var results = new BoundsResult[2];
            CalculateBoundsBatch(new[] { empty, _root }, 0.5f, Flags.All, results);

            Assert.False(results[0].IsValid);
            Assert.Equal(default(Bounds), results[0].LocalBounds);
            AssertBounds(results[1], V(1, 2, 3), V(0.01f, 0.01f, 0.01f));

            CalculateBoundsBatch(null, 0.5f, Flags.All, results);
            CalculateBoundsBatch(Array.Empty<Transform>(), 0.5f, Flags.All, results);
            // A null or empty batch returns without touching results, so the earlier valid result
            // remains.
            Assert.True(results[1].IsValid);
        }
    }
}
