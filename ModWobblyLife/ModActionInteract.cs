using UnityEngine;

namespace ModWobblyLife
{
    /// <summary>
    /// A mod interaction; the mod decides who may use it.
    /// </summary>
    public class ModActionInteract : MonoBehaviour
    {
        public virtual bool IsAvaliableToEnter(ModPlayerController playerController)
        {
            return true;
        }
    }

    /// <summary>
    /// A mod interaction that seats players, such as a vehicle.
    /// </summary>
    public class ModActionEnterExitInteract : MonoBehaviour
    {
        [SerializeField]
        private ModVehicleSeatAllocation seatAllocation = new ModVehicleSeatAllocation();

        [SerializeField]
        private ModCameraFocus cameraFocus;

        [SerializeField]
        private bool bDisableExitCollisionCheck;

        public ModVehicleSeatAllocation GetSeatAllocation()
        {
            return seatAllocation;
        }

        public ModCameraFocus GetCameraFocus()
        {
            return cameraFocus;
        }

        public bool IsDisableExitCollisionCheck()
        {
            return bDisableExitCollisionCheck;
        }

        public virtual bool IsAvaliableToEnter(ModPlayerController playerController)
        {
            return true;
        }
    }
}
