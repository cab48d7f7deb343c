using UnityEngine;

namespace HawkNetworking
{
    public static class HawkMathUtils
    {
        private const float ColorTolerance = 0.01f;

        /// <summary>
        /// Torque that turns the body towards desiredRotation like a damped spring: frequency sets
        /// how fast (per second), damping how much overshoot is damped (1 is critical). The
        /// result is scaled by mass, for AddTorque in force mode.
        /// </summary>
        public static Vector3 ComputeTorque(Rigidbody rigidbody, Quaternion desiredRotation, float frequency, float damping)
        {
            float kp = (6f * frequency) * (6f * frequency) * 0.25f;
            float kd = 4.5f * frequency * damping;

            Quaternion q = desiredRotation * Quaternion.Inverse(rigidbody.rotation);
            if (q.w < 0)
            {
                q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
            }

            q.ToAngleAxis(out float angle, out Vector3 axis);
            if (float.IsNaN(axis.x) || float.IsInfinity(axis.x) || angle == 0)
            {
                axis = Vector3.zero;
            }
            axis.Normalize();

            Vector3 torque = kp * axis * (angle * Mathf.Deg2Rad) - kd * rigidbody.angularVelocity;
            return torque * rigidbody.mass;
        }

        /// <summary>
        /// Force that pulls the body to targetPosition like a critically damped spring, scaled by
        /// mass.
        /// </summary>
        public static Vector3 ComputeForce(Rigidbody rigidbody, Vector3 targetPosition)
        {
            const float frequency = 6f;
            const float damping = 1f;
            float kp = (6f * frequency) * (6f * frequency) * 0.25f;
            float kd = 4.5f * frequency * damping;

            Vector3 force = kp * (targetPosition - rigidbody.position) - kd * rigidbody.velocity;
            return force * rigidbody.mass;
        }

        /// <summary>
        /// Where value lies along the segment a to b, as a fraction (0 at a, 1 at b, not clamped);
        /// 0 when a equals b.
        /// </summary>
        public static float InverseLerp(Vector3 a, Vector3 b, Vector3 value)
        {
            Vector3 ab = b - a;
            float lengthSquared = Vector3.Dot(ab, ab);
            if (lengthSquared <= 0)
            {
                return 0;
            }
            return Vector3.Dot(value - a, ab) / lengthSquared;
        }

        public static bool IsInLayerMask(int layer, LayerMask layerMask)
        {
            return (layerMask.value & (1 << layer)) != 0;
        }

        /// <summary>
        /// True when every channel differs by at most 0.01.
        /// </summary>
        public static bool ColorCompareEst(Color a, Color b)
        {
            return Mathf.Abs(a.r - b.r) <= ColorTolerance
                && Mathf.Abs(a.g - b.g) <= ColorTolerance
                && Mathf.Abs(a.b - b.b) <= ColorTolerance
                && Mathf.Abs(a.a - b.a) <= ColorTolerance;
        }

        /// <summary>
        /// The id held in a colour's red, green and blue bytes (red lowest); alpha is ignored.
        /// </summary>
        public static uint ColorToUniqueID(Color color)
        {
            uint r = (uint)Mathf.RoundToInt(Mathf.Clamp01(color.r) * 255f);
            uint g = (uint)Mathf.RoundToInt(Mathf.Clamp01(color.g) * 255f);
            uint b = (uint)Mathf.RoundToInt(Mathf.Clamp01(color.b) * 255f);
            return r | (g << 8) | (b << 16);
        }

        public static Color UniqueIDToColor(uint uniqueid)
        {
            return new Color((uniqueid & 0xFF) / 255f, ((uniqueid >> 8) & 0xFF) / 255f, ((uniqueid >> 16) & 0xFF) / 255f, 1f);
        }

        /// <summary>
        /// Wraps an angle in degrees into [0, 360): -90 gives 270, 450 gives 90.
        /// </summary>
        public static float Clamp0360(float angle)
        {
            float result = angle % 360f;
            if (result < 0f)
            {
                result += 360f;
            }
            return result;
        }

        /// <summary>
        /// Wraps the angle into (-360, 360] and clamps it to [min, max].
        /// </summary>
        public static float ClampAngle(float angle, float min, float max)
        {
            if (angle < -360f)
            {
                angle += 360f;
            }
            if (angle > 360f)
            {
                angle -= 360f;
            }
            return Mathf.Clamp(angle, min, max);
        }
    }
}
