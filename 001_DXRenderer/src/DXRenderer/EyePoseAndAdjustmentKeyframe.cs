/*
 * Plain value records: a per-eye pose with four field-of-view angles, and a keyframe of time,
 * value and weight.
 */
using System.Numerics;

namespace DXRenderer
{
    #region POD

    
    public struct EyePose
    {
        public Vector3 Position;
        public Quaternion Orientation;
        public float FovLeft, FovRight;
        public float FovUp, FovDown;
    }

    
    public struct AdjustmentKeyframe
    {
        public float Time;
        public float Value;
        public float Weight;
    }

    #endregion
}
