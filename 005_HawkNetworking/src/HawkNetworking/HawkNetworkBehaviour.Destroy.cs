namespace HawkNetworking
{
    public abstract partial class HawkNetworkBehaviour
    {
        /// <summary>
        /// Marks the behaviour destroyed, tells onDestroy and takes it out of the tracking of the
        /// manager it belongs to (its network object's, else the default one). An override must
        /// call the base method.
        /// </summary>
        protected virtual void OnDestroy()
        {
            bUnityDestroyed = true;
            onDestroy?.Invoke(this);

            HawkNetworkManager manager = networkObject != null ? networkObject.GetNetworkManager() : null;
            if (!manager && HawkNetworkManager.InstanceExists)
            {
                manager = HawkNetworkManager.DefaultInstance;
            }

            if (manager)
            {
                manager.Unassign(this);
            }
        }
    }
}
