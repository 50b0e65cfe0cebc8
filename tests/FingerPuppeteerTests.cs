/*
 * Checks how FingerPuppeteer eases a hand, frame by frame, between its muscle values and a pen
 * pose written into CVRInputManager's finger fields. FingerPuppeteer keeps static state in Left
 * and Right. So the constructor resets it and sets a frame time, and each test then drives Update
 * through Frame and reads the fields back by reflection.
 */
using System;
using ABI_RC.Systems.IK.SubSystems;
using ABI_RC.Systems.InputManagement;
using UnityEngine;
using Xunit;

namespace RENDAREN.FingerPen.Tests
{
    public class FingerPuppeteerTests
    {
        private static readonly string[] Fingers = { "Thumb", "Index", "Middle", "Ring", "Pinky" };
        private static readonly string[] Parts = { "finger1Stretched", "fingerSpread", "finger2Stretched", "finger3Stretched" };

        private readonly float[] _muscles = new float[95];
        private readonly FingerSystem _fingerSystem = new FingerSystem();
        private readonly CVRInputManager _input = new CVRInputManager();

        public FingerPuppeteerTests()
        {
            FingerPuppeteer.Reset();
            for (int i = 0; i < _muscles.Length; i++)
                _muscles[i] = i / 100f;
            Time.deltaTime = 0.025f; // half of the transition
        }

        private void Frame(bool left, bool forcePoint = false) =>
            FingerPuppeteer.Update(_muscles, _fingerSystem, _input, left, false, forcePoint);

        // The hand's 20 input values in the order of Unity's humanoid muscles: per finger 1 stretched, spread, 2 and 3 stretched.
        private void AssertHand(string side, Func<int, float> expected)
        {
            for (int i = 0; i < 20; i++)
            {
                // For example, i = 5 gives fingerSpreadLeftIndex; a misspelt name makes GetField
                // return null and stops the test there.
                string field = Parts[i % 4] + side + Fingers[i / 4];
                float actual = (float)typeof(CVRInputManager).GetField(field).GetValue(_input);
                Assert.True(Math.Abs(expected(i) - actual) < 1e-4f, $"{field} is {actual}, expected {expected(i)}");
            }
        }

        // The left hand at lerp 0.5 without forcePoint: only the index moves, halfway to 0.7 (its spread to 0).
        private float HalfwayToPen(int i) => i / 4 == 1 ? (_muscles[55 + i] + (i % 4 == 1 ? 0f : 0.7f)) / 2f : _muscles[55 + i];

        [Fact]
        public void Update_EasesTheRequestedHandIntoThePenPose()
        {
            // For finger1StretchedLeftIndex (i = 4) the halfway value is (0.59 + 0.7) / 2 = 0.645,
            // and for its spread (i = 5) it is 0.60 / 2 = 0.30.
            Frame(left: true);

            Assert.Equal(0.5f, FingerPuppeteer.Left.Lerp, 4);
            Assert.True(FingerPuppeteer.Left.Requested && FingerPuppeteer.Left.IsTransitioning && !FingerPuppeteer.Left.IsReady);
            Assert.Equal(0f, FingerPuppeteer.Right.Lerp);
            Assert.True(_fingerSystem.ControlActive);
            AssertHand("Left", HalfwayToPen);
            // The right hand is not requested, yet its fields are still written from muscles 75 to
            // 94.
            AssertHand("Right", i => _muscles[75 + i]);

            Frame(left: true);

            Assert.True(FingerPuppeteer.Left.IsReady && !FingerPuppeteer.Left.IsTransitioning);
            AssertHand("Left", i => i / 4 == 1 ? (i % 4 == 1 ? 0f : 0.7f) : _muscles[55 + i]);
        }

        [Fact]
        public void ForcePoint_CurlsTheOtherFingers()
        {
            Frame(left: true, forcePoint: true);
            Frame(left: true, forcePoint: true);

            // After two frames the pose is full: every spread is 0, the index stretches are 0.7
            // and all other stretches, thumb included, are -1.
            AssertHand("Left", i => i % 4 == 1 ? 0f : i / 4 == 1 ? 0.7f : -1f);
        }

        [Fact]
        public void IndividualFingerTracking_LeavesEverythingAlone()
        {
            _input.individualFingerTracking = true;

            Frame(left: true);

            Assert.Equal(0f, FingerPuppeteer.Left.Lerp);
            Assert.False(_fingerSystem.ControlActive);
            // Lerp stays 0, control is not taken and every left field keeps its initial 0.
            AssertHand("Left", i => 0f);
        }

        [Fact]
        public void ReleasedHand_EasesBackToItsMuscles_ThenLetsGo()
        {
            Frame(left: true);
            Frame(left: true);
            Frame(left: false);

            Assert.True(!FingerPuppeteer.Left.Requested && FingerPuppeteer.Left.IsTransitioning);
            AssertHand("Left", HalfwayToPen);

            // Control is handed back as the game does each frame, and a marker value shows whether
            // the finished release still writes the field.
            _fingerSystem.ControlActive = false;
            _input.finger1StretchedLeftIndex = 9f;
            Frame(left: false);

            Assert.Equal(0f, FingerPuppeteer.Left.Lerp);
            Assert.False(_fingerSystem.ControlActive);
            Assert.Equal(9f, _input.finger1StretchedLeftIndex);

            Frame(left: true);
            FingerPuppeteer.Reset();
            Assert.Equal(default, FingerPuppeteer.Left);
        }
    }
}
