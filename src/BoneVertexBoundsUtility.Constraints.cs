/*
 * Gathers geometry that constraints drive from each bone into that bone's point list. It collects
 * the constraints under root once, then, bone by bone, picks those that name the bone as a source.
 * It adds the constrained transform's child renderer corners and skinned vertices, each converted
 * to the bone's local space. Every working list is a static buffer of the class, cleared here and
 * filled in place.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;

namespace RENDAREN.FingerPen
{
    public static partial class BoneVertexBoundsUtility
    {
        // A constraint that has the bone among its sources drives its own transform with the bone,
        // so that transform's geometry counts toward the bone, in the bone's local space.
        private static void GatherConstraintPoints(Transform root, Transform[] bones, int boneCount, float threshold, Flags flags, float maxRadius)
        {
            using (s_constraintMarker.Auto())
            {
                // Filled from root and everything below it, so a constraint outside root's
                // hierarchy never counts; with none found, the per-bone lists are left as they
                // were.
                s_constraintBuf.Clear();
                root.GetComponentsInChildren(s_constraintBuf);
                if (s_constraintBuf.Count == 0) return;

                s_constrainedBuf.Clear();
                for (int ci = 0; ci < s_constraintBuf.Count; ci++)
                    s_constrainedBuf.Add(((Component)s_constraintBuf[ci]).transform);

                // Squared once, so each point is checked against a squared distance; a radius of
                // zero or less becomes 0.
                float maxRadiusSq = maxRadius > 0f ? maxRadius * maxRadius : 0f;

                for (int i = 0; i < boneCount; i++)
                {
                    Transform bone = bones[i];
                    List<Vector3> dst = s_pointLists[i];
                    // Cleared per bone, so a transform driven by several constraints naming the
                    // same bone adds its points once for that bone, yet can still add them to
                    // other bones.
                    s_processedSet.Clear();

                    for (int ci = 0; ci < s_constraintBuf.Count; ci++)
                    {
                        Transform constrained = s_constrainedBuf[ci];
                        if (s_processedSet.Contains(constrained) || !HasSource(s_constraintBuf[ci], bone)) continue;
                        s_processedSet.Add(constrained);

                        if ((flags & Flags.IncludeChildren) != 0)
                            CollectChildRendererPoints(bone, constrained, dst, maxRadius);

                        if ((flags & Flags.IncludeSkinnedMesh) != 0)
                        {
                            // Points come in the constrained transform's space; maxRadius is measured from the bone.
                            s_scratchPts.Clear();
                            CollectSingleBoneSkinnedPoints(root, constrained, threshold, 0f, s_scratchPts);
                            for (int pi = 0; pi < s_scratchPts.Count; pi++)
                            {
                                Vector3 p = s_scratchPts[pi];
                                AddCornerIfInRange(bone, constrained, p.x, p.y, p.z, dst, maxRadiusSq);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Matches on the source transform alone and stops at the first match; a source's weight is
        /// not read, so a source with weight 0 still counts.
        /// </summary>
        private static bool HasSource(IConstraint constraint, Transform bone)
        {
            for (int si = 0; si < constraint.sourceCount; si++)
                if (constraint.GetSource(si).sourceTransform == bone) return true;
            return false;
        }
    }
}
