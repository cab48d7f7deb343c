using UnityEngine;

namespace ModWobblyLife
{
    public interface IModGrabbable
    {
        bool IsGrabbable();
    }

    /// <summary>
    /// Told when a player's hand takes hold of or lets go of the object.
    /// </summary>
    public interface IModGrabInteract : IModGrabbable
    {
        void OnPlayerArmGrab(ModPlayerCharacter character, ModRagdollHandJoint handJoint);

        void OnPlayerArmRelease(ModPlayerCharacter character, ModRagdollHandJoint handJoint);
    }

    /// <summary>
    /// A hand reaching near the object is pulled to GetEasyGrabTransform.
    /// </summary>
    public interface IModEasyPlayerGrab
    {
        bool IsEasyGrabEnabled();

        Transform GetEasyGrabTransform();
    }

    public interface IModExplode
    {
        void Explode(ExplodeData data);
    }

    /// <summary>
    /// One explosion: force falls off linearly from the centre to nothing at radius.
    /// </summary>
    public struct ExplodeData
    {
        public Vector3 position;
        public float force;
        public float radius;
        public GameObject explodeGameObject;

        public void ApplyForce(Rigidbody rigidbody)
        {
            if (rigidbody)
            {
                rigidbody.AddExplosionForce(force, position, radius, 0f, ForceMode.Impulse);
            }
        }

        public float CalculateForce(Transform transform)
        {
            if (radius <= 0f)
            {
                return 0f;
            }

            float distance = Vector3.Distance(transform.position, position);
            return force * Mathf.Clamp01(1f - distance / radius);
        }

        public Vector3 CalculateExplosionForce(Transform transform)
        {
            return (transform.position - position).normalized * CalculateForce(transform);
        }
    }
}
