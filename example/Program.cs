// FingerPen's example: does the host's part (ChilloutVR and the rest of the mod) with the stand-ins in stubs/.
// It builds a small avatar hand, prints the bounds that BoneVertexBoundsUtility finds for its bones,
// then drives the left hand into the pen pose and out again with FingerPuppeteer.
using System;
using ABI_RC.Systems.IK.SubSystems;
using ABI_RC.Systems.InputManagement;
using RENDAREN.FingerPen;
using UnityEngine;
using UnityEngine.Animations;

// Local offsets add up: the distal bone sits at y 1.15 in the avatar, the thumb at (0.03, 1.02,
// 0).
static Transform Node(string name, Transform parent, float x, float y, float z)
{
    Transform t = new GameObject(name).transform;
    t.SetParent(parent, false);
    t.localPosition = new Vector3(x, y, z);
    return t;
}

static BoneWeight Weight(int bone0, float weight0, int bone1 = 0, float weight1 = 0f) =>
    new BoneWeight { boneIndex0 = bone0, weight0 = weight0, boneIndex1 = bone1, weight1 = weight1 };

// The avatar hand: a wrist, two index bones and a thumb bone with nothing around it.
Transform avatar   = new GameObject("Avatar").transform;
Transform hand     = Node("LeftHand", avatar, 0f, 1f, 0f);
Transform proximal = Node("LeftIndexProximal", hand, 0f, 0.1f, 0f);
Transform distal   = Node("LeftIndexDistal", proximal, 0f, 0.05f, 0f);
Transform thumb    = Node("LeftThumbProximal", hand, 0.03f, 0.02f, 0f);

// A ring below the proximal bone.
Node("Ring", proximal, 0f, 0.02f, 0f).gameObject.AddComponent<MeshRenderer>().localBounds =
    new Bounds(Vector3.zero, new Vector3(0.03f, 0.01f, 0.03f));

// The skin of the finger: its vertices weighted to the hand, the proximal and the distal bone (indices 0, 1, 2).
SkinnedMeshRenderer skin = Node("Body", avatar, 0f, 0f, 0f).gameObject.AddComponent<SkinnedMeshRenderer>();
// The bone indices in boneWeights point into this array, so its order matters.
skin.bones = new[] { hand, proximal, distal };
// The vertex at y 1.13 is weighted 0.5 to each index bone, which meets the 0.5 threshold below for
// both.
skin.sharedMesh = new Mesh
{
    vertices = new[]
    {
        new Vector3(0f, 1.05f, 0f), new Vector3(0.01f, 1.1f, 0f),
        new Vector3(-0.01f, 1.13f, 0.01f), new Vector3(0.01f, 1.18f, -0.01f),
    },
    boneWeights = new[] { Weight(0, 1f), Weight(1, 1f), Weight(1, 0.5f, 2, 0.5f), Weight(2, 1f) },
};

// A pen held by the distal bone through a constraint.
Transform pen = Node("Pen", avatar, 0f, 1.2f, 0.05f);
pen.gameObject.AddComponent<ParentConstraint>().AddSource(new ConstraintSource { sourceTransform = distal, weight = 1f });
pen.gameObject.AddComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, new Vector3(0.01f, 0.01f, 0.14f));

static void PrintBounds(string name, BoneVertexBoundsUtility.BoundsResult r) =>
    Console.WriteLine(r.IsValid ? $"  {name}: center {r.LocalBounds.center.ToString("F3")} size {r.LocalBounds.size.ToString("F3")}" : $"  {name}: not valid, nothing found");

// The thumb, with nothing around it, gets a result that is not valid.
Transform[] bones = { proximal, distal, thumb };
var results = new BoneVertexBoundsUtility.BoundsResult[bones.Length];
BoneVertexBoundsUtility.CalculateBoundsBatch(bones, 0.5f, BoneVertexBoundsUtility.Flags.All, results);
Console.WriteLine("CalculateBoundsBatch, Flags.All, weight threshold 0.5, in each bone's local space:");
for (int i = 0; i < bones.Length; i++)
    PrintBounds(bones[i].name, results[i]);

// Skin only: in the distal bone's space its vertices lie at (-0.01, -0.02, 0.01) and (0.01, 0.03,
// -0.01), so center (0, 0.005, 0), size (0.02, 0.05, 0.02).
Console.WriteLine("CalculateBounds, Flags.IncludeSkinnedMesh only:");
PrintBounds(distal.name, BoneVertexBoundsUtility.CalculateBounds(distal, 0.5f, BoneVertexBoundsUtility.Flags.IncludeSkinnedMesh));

// Finger puppeteering: the muscles hold a relaxed hand (0.3 everywhere); the host runs at 90 frames a second.
var muscles = new float[95];
// Indices 55 to 74 are the left hand's finger muscles, 75 to 94 the right's.
for (int i = 55; i < muscles.Length; i++)
    muscles[i] = 0.3f;
var fingerSystem = new FingerSystem();
var input = new CVRInputManager();
// Half a transition is 0.025 s, so at this step each ease in or out spans several frames.
Time.deltaTime = 1f / 90f;

Console.WriteLine("FingerPuppeteer.Update, the left hand requested for 6 frames, then released for 6:");
for (int frame = 1; frame <= 12; frame++)
{
    fingerSystem.ControlActive = false; // the game hands control back each frame
    FingerPuppeteer.Update(muscles, fingerSystem, input, frame <= 6, false, false);
    Console.WriteLine($"  frame {frame,2}: Left {FingerPuppeteer.Left.Lerp:F2} Right {FingerPuppeteer.Right.Lerp:F2}" +
        $" control {(fingerSystem.ControlActive ? "on " : "off")} | left index 1/2/3 {input.finger1StretchedLeftIndex:F2}" +
        $" {input.finger2StretchedLeftIndex:F2} {input.finger3StretchedLeftIndex:F2} spread {input.fingerSpreadLeftIndex:F2}");
}
