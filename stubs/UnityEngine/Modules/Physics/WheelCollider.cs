// Stand-in for the Unity engine (VehiclesModule: UnityEngine.WheelCollider): plain, no vehicle simulation; holds its settings, never touches ground.
namespace UnityEngine
{
    public partial struct WheelFrictionCurve
    {
        public float extremumSlip { get; set; }
        public float extremumValue { get; set; }
        public float asymptoteSlip { get; set; }
        public float asymptoteValue { get; set; }
        public float stiffness { get; set; }
    }

    public partial struct WheelHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Vector3 forwardDir { get; set; }
        public Vector3 sidewaysDir { get; set; }
        public float force { get; set; }
        public float forwardSlip { get; set; }
        public float sidewaysSlip { get; set; }
    }

    public partial class WheelCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float motorTorque { get; set; }
        public float brakeTorque { get; set; }
        public float steerAngle { get; set; }
        public float rpm => 0f;
        public bool isGrounded => false;
        public WheelFrictionCurve forwardFriction { get; set; }
        public WheelFrictionCurve sidewaysFriction { get; set; }

        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalSize => Vector3.one * (radius * 2f);

        /// <summary>
        /// Always reports no ground contact, unlike Unity, which fills the hit from the wheel's
        /// suspension cast.
        /// </summary>
        public bool GetGroundHit(out WheelHit hit)
        {
            hit = default;
            return false;
        }

        /// <summary>
        /// Suspension travel, steering and spin are ignored here; Unity's pose includes them.
        /// </summary>
        public void GetWorldPose(out Vector3 pos, out Quaternion quat)
        {
            pos = transform.TransformPoint(center);
            quat = transform.rotation;
        }
    }
}
