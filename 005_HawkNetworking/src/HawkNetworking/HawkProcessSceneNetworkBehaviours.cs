using System.Collections.Generic;
using UnityEngine;

namespace HawkNetworking
{
    /// <summary>
    /// Placed on a scene root, it supplies the scene's network behaviours in a fixed order, so the
    /// manager skips collecting and sorting them; registration waits until every
    /// isAllowedToRegisterNetworkBehaviours callback allows it.
    /// </summary>
    [DisallowMultipleComponent]
    public class HawkProcessSceneNetworkBehaviours : MonoBehaviour
    {
        [SerializeField]
        private List<HawkNetworkBehaviour> networkBehaviours = new List<HawkNetworkBehaviour>();

        public HawkFuncBool isAllowedToRegisterNetworkBehaviours = new HawkFuncBool();

        public List<HawkNetworkBehaviour> GetBehaviours()
        {
            return networkBehaviours;
        }

        public void SetBehaviours(List<HawkNetworkBehaviour> networkBehaviours)
        {
            this.networkBehaviours = networkBehaviours;
        }

        public bool IsAllowedToRegisterNetworkBehaviours()
        {
            return isAllowedToRegisterNetworkBehaviours.Invoke();
        }
    }
}
