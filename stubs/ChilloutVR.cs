// Stand-in for ChilloutVR's game assembly, which no registry serves.
// Only the members that FingerPen writes or reads: the game's input manager and its finger system.
namespace ABI_RC.Systems.InputManagement
{
    public class CVRInputManager
    {
        public bool individualFingerTracking;

        public float finger1StretchedLeftThumb, finger2StretchedLeftThumb, finger3StretchedLeftThumb, fingerSpreadLeftThumb;
        public float finger1StretchedLeftIndex, finger2StretchedLeftIndex, finger3StretchedLeftIndex, fingerSpreadLeftIndex;
        public float finger1StretchedLeftMiddle, finger2StretchedLeftMiddle, finger3StretchedLeftMiddle, fingerSpreadLeftMiddle;
        public float finger1StretchedLeftRing, finger2StretchedLeftRing, finger3StretchedLeftRing, fingerSpreadLeftRing;
        public float finger1StretchedLeftPinky, finger2StretchedLeftPinky, finger3StretchedLeftPinky, fingerSpreadLeftPinky;

        public float finger1StretchedRightThumb, finger2StretchedRightThumb, finger3StretchedRightThumb, fingerSpreadRightThumb;
        public float finger1StretchedRightIndex, finger2StretchedRightIndex, finger3StretchedRightIndex, fingerSpreadRightIndex;
        public float finger1StretchedRightMiddle, finger2StretchedRightMiddle, finger3StretchedRightMiddle, fingerSpreadRightMiddle;
        public float finger1StretchedRightRing, finger2StretchedRightRing, finger3StretchedRightRing, fingerSpreadRightRing;
        public float finger1StretchedRightPinky, finger2StretchedRightPinky, finger3StretchedRightPinky, fingerSpreadRightPinky;
    }
}

namespace ABI_RC.Systems.IK.SubSystems
{
    public class FingerSystem
    {
        public bool ControlActive;
    }
}
