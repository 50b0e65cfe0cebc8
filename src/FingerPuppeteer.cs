/*
 * Blends each hand's finger inputs between the pose read from the muscle array and a pen-holding
 * pose, then writes the result into the input manager every frame. Update moves a per-hand value
 * between 0 and 1 at a fixed rate, toward 1 when that hand is requested and toward 0 when it is
 * not. While either value is above zero, it marks the finger system as controlled and rewrites
 * both hands. Hand state lives in static fields that persist between calls until Reset clears
 * them, and nothing is written while individual finger tracking is on.
 */
using ABI_RC.Systems.InputManagement;
using ABI_RC.Systems.IK.SubSystems;
using UnityEngine;

namespace RENDAREN.FingerPen
{
    /// <summary>
    /// All direct finger puppeteering lives here.
    /// Gives us total freedom to override fingers as we see fit.
    ///
    /// withPen=false: muscle pose, interpolated to 0.
    /// withPen=true:  full pen pose interpolated to 1.
    /// Each hand lerps independently.
    /// </summary>
    public static class FingerPuppeteer
    {
        /// <summary>
        /// Seconds for a full 0-to-1 transition, giving a rate of 20 per second; at a 90 Hz frame
        /// time of about 0.011 s, each frame moves about 0.22, so a full change takes about five
        /// frames.
        /// </summary>
        private const float TransitionTime = 0.05f;

        /// <summary>
        /// Requested holds the last request, and Lerp is the pen blend, 0 for the muscle pose and 1
        /// for the full pen pose. IsReady and IsTransitioning are recomputed from Lerp on each
        /// update.
        /// </summary>
        public struct HandState
        {
            public bool Requested;
            public float Lerp;
            public bool IsReady;
            public bool IsTransitioning;
        }

        /// <summary>
        /// Written only through Update and Reset in this class; other code can read them, for
        /// example to see when a hand has fully reached the pen pose.
        /// </summary>
        public static HandState Left;
        public static HandState Right;

        /// <summary>
        /// Drives hand state, reads muscles, writes to input.
        /// </summary>
        public static void Update(
            float[] muscles,
            FingerSystem fingerSystem,
            CVRInputManager input,
            bool leftRequested,
            bool rightRequested,
            bool forcePoint)
        {
            // With per-finger tracking on, the method returns before advancing the lerps, so hand
            // state stays frozen until tracking is turned off.
            if (input.individualFingerTracking)
            {
                return;
            }

            float dt = Time.deltaTime;
            // fixed speed in 1/s
            float speed = 1f / TransitionTime;

            // Drive independent lerps — no dependency on FingerRig state
            Left  = UpdateHand(Left,  leftRequested,  dt, speed);
            Right = UpdateHand(Right, rightRequested, dt, speed);

            // Once both lerps are back at 0 nothing is written, so the input and ControlActive are
            // left as other code set them.
            bool active = Left.Lerp > 0 || Right.Lerp > 0;
            if (!active) return;

            fingerSystem.ControlActive = true;

            // Both hands are written whenever either one is active; a hand at 0 gets its natural
            // muscle values back unchanged.
            ProcessHand(muscles, input, true,  Left.Lerp,  forcePoint);
            ProcessHand(muscles, input, false, Right.Lerp, forcePoint);
        }

        public static void Reset()
        {
            Left  = default;
            Right = default;
        }

        /// <summary>
        /// MoveTowards never overshoots, so Lerp stays within 0 to 1; from 0.9 with a step of 0.22,
        /// it stops at 1 and IsReady becomes true.
        /// </summary>
        private static HandState UpdateHand(HandState state, bool requested, float dt, float speed)
        {
            state.Requested = requested;
            state.Lerp      = Mathf.MoveTowards(state.Lerp, requested ? 1f : 0f, speed * dt);
            state.IsReady   = state.Lerp >= 1f;
            state.IsTransitioning = state.Lerp > 0f && state.Lerp < 1f;
            return state;
        }

        /// <summary>
        /// Builds the pen pose from the natural pose, so fingers that are not overridden keep their
        /// tracked values, then blends the two by penLerp.
        /// </summary>
        private static void ProcessHand(float[] muscles, CVRInputManager input, bool left, float penLerp, bool forcePoint)
        {
            HandFingerInputs natural = HandFingerInputs.FromMuscles(muscles, left);
            HandFingerInputs withPen = natural;
            // In the pen pose, all three index values are 0.7 and the index spread is 0.
            withPen.index1      = 0.7f;
            withPen.index2      = 0.7f;
            withPen.index3      = 0.7f;
            withPen.indexSpread = 0f;

            // forcePoint also drives the thumb, middle, ring and pinky to -1 with zero spread,
            // while leaving the index in its pen pose.
            if (forcePoint)
            {
                withPen.thumb1 = -1f; withPen.thumb2 = -1f; withPen.thumb3 = -1f; withPen.thumbSpread = 0f;
                withPen.middle1 = -1f; withPen.middle2 = -1f; withPen.middle3 = -1f; withPen.middleSpread = 0f;
                withPen.ring1 = -1f; withPen.ring2 = -1f; withPen.ring3 = -1f; withPen.ringSpread = 0f;
                withPen.pinky1 = -1f; withPen.pinky2 = -1f; withPen.pinky3 = -1f; withPen.pinkySpread = 0f;
            }

            HandFingerInputs result = HandFingerInputs.Lerp(natural, withPen, penLerp);
            result.WriteToInput(input, left);
        }

        /// <summary>
        /// Four values per finger, one per segment plus a spread, in the order they are written to
        /// the input manager.
        /// </summary>
        private struct HandFingerInputs
        {
            public float thumb1, thumb2, thumb3, thumbSpread;
            public float index1, index2, index3, indexSpread;
            public float middle1, middle2, middle3, middleSpread;
            public float ring1, ring2, ring3, ringSpread;
            public float pinky1, pinky2, pinky3, pinkySpread;

            /// <summary>
            /// muscles must have at least 95 entries. Each finger reads four consecutive entries
            /// with the spread second: the left index uses 59 for index1, 60 for spread, then 61
            /// and 62. The right hand follows the same pattern 20 entries higher.
            /// </summary>
            public static HandFingerInputs FromMuscles(float[] muscles, bool left)
            {
                if (left)
                {
                    return new HandFingerInputs
                    {
                        thumb1 = muscles[55], thumb2 = muscles[57], thumb3 = muscles[58], thumbSpread = muscles[56],
                        index1 = muscles[59], index2 = muscles[61], index3 = muscles[62], indexSpread = muscles[60],
                        middle1 = muscles[63], middle2 = muscles[65], middle3 = muscles[66], middleSpread = muscles[64],
                        ring1 = muscles[67], ring2 = muscles[69], ring3 = muscles[70], ringSpread = muscles[68],
                        pinky1 = muscles[71], pinky2 = muscles[73], pinky3 = muscles[74], pinkySpread = muscles[72],
                    };
                }
                return new HandFingerInputs
                {
                    thumb1 = muscles[75], thumb2 = muscles[77], thumb3 = muscles[78], thumbSpread = muscles[76],
                    index1 = muscles[79], index2 = muscles[81], index3 = muscles[82], indexSpread = muscles[80],
                    middle1 = muscles[83], middle2 = muscles[85], middle3 = muscles[86], middleSpread = muscles[84],
                    ring1 = muscles[87], ring2 = muscles[89], ring3 = muscles[90], ringSpread = muscles[88],
                    pinky1 = muscles[91], pinky2 = muscles[93], pinky3 = muscles[94], pinkySpread = muscles[92],
                };
            }

            /// <summary>
            /// Blends field by field. Mathf.Lerp clamps t to 0..1, so a t of 1 returns b exactly
            /// and a t of 0 returns a.
            /// </summary>
            public static HandFingerInputs Lerp(HandFingerInputs a, HandFingerInputs b, float t)
            {
                return new HandFingerInputs
                {
                    thumb1 = Mathf.Lerp(a.thumb1, b.thumb1, t), thumb2 = Mathf.Lerp(a.thumb2, b.thumb2, t),
                    thumb3 = Mathf.Lerp(a.thumb3, b.thumb3, t), thumbSpread = Mathf.Lerp(a.thumbSpread, b.thumbSpread, t),
                    index1 = Mathf.Lerp(a.index1, b.index1, t), index2 = Mathf.Lerp(a.index2, b.index2, t),
                    index3 = Mathf.Lerp(a.index3, b.index3, t), indexSpread = Mathf.Lerp(a.indexSpread, b.indexSpread, t),
                    middle1 = Mathf.Lerp(a.middle1, b.middle1, t), middle2 = Mathf.Lerp(a.middle2, b.middle2, t),
                    middle3 = Mathf.Lerp(a.middle3, b.middle3, t), middleSpread = Mathf.Lerp(a.middleSpread, b.middleSpread, t),
                    ring1 = Mathf.Lerp(a.ring1, b.ring1, t), ring2 = Mathf.Lerp(a.ring2, b.ring2, t),
                    ring3 = Mathf.Lerp(a.ring3, b.ring3, t), ringSpread = Mathf.Lerp(a.ringSpread, b.ringSpread, t),
                    pinky1 = Mathf.Lerp(a.pinky1, b.pinky1, t), pinky2 = Mathf.Lerp(a.pinky2, b.pinky2, t),
                    pinky3 = Mathf.Lerp(a.pinky3, b.pinky3, t), pinkySpread = Mathf.Lerp(a.pinkySpread, b.pinkySpread, t),
                };
            }

            /// <summary>
            /// Writes segments 1, 2 and 3 into the finger1, finger2 and finger3 stretched fields,
            /// and the spread into the spread field, for the chosen hand.
            /// </summary>
            public void WriteToInput(CVRInputManager input, bool left)
            {
                if (left)
                {
                    input.finger1StretchedLeftThumb = thumb1; input.finger2StretchedLeftThumb = thumb2;
                    input.finger3StretchedLeftThumb = thumb3; input.fingerSpreadLeftThumb = thumbSpread;
                    input.finger1StretchedLeftIndex = index1; input.finger2StretchedLeftIndex = index2;
                    input.finger3StretchedLeftIndex = index3; input.fingerSpreadLeftIndex = indexSpread;
                    input.finger1StretchedLeftMiddle = middle1; input.finger2StretchedLeftMiddle = middle2;
                    input.finger3StretchedLeftMiddle = middle3; input.fingerSpreadLeftMiddle = middleSpread;
                    input.finger1StretchedLeftRing = ring1; input.finger2StretchedLeftRing = ring2;
                    input.finger3StretchedLeftRing = ring3; input.fingerSpreadLeftRing = ringSpread;
                    input.finger1StretchedLeftPinky = pinky1; input.finger2StretchedLeftPinky = pinky2;
                    input.finger3StretchedLeftPinky = pinky3; input.fingerSpreadLeftPinky = pinkySpread;
                }
                else
                {
                    input.finger1StretchedRightThumb = thumb1; input.finger2StretchedRightThumb = thumb2;
                    input.finger3StretchedRightThumb = thumb3; input.fingerSpreadRightThumb = thumbSpread;
                    input.finger1StretchedRightIndex = index1; input.finger2StretchedRightIndex = index2;
                    input.finger3StretchedRightIndex = index3; input.fingerSpreadRightIndex = indexSpread;
                    input.finger1StretchedRightMiddle = middle1; input.finger2StretchedRightMiddle = middle2;
                    input.finger3StretchedRightMiddle = middle3; input.fingerSpreadRightMiddle = middleSpread;
                    input.finger1StretchedRightRing = ring1; input.finger2StretchedRightRing = ring2;
                    input.finger3StretchedRightRing = ring3; input.fingerSpreadRightRing = ringSpread;
                    input.finger1StretchedRightPinky = pinky1; input.finger2StretchedRightPinky = pinky2;
                    input.finger3StretchedRightPinky = pinky3; input.fingerSpreadRightPinky = pinkySpread;
                }
            }
        }
    }
}
