namespace HawkNetworking
{
    public abstract partial class HawkNetworkBehaviour
    {
        /// <summary>
        /// Gives a network behaviour made at runtime for a mod prefab the mod's asset id, which
        /// RegisterPrefab and spawning key on.
        /// </summary>
        public void SetAssetId_Internal(string assetID)
        {
            this.assetID = assetID;
        }
    }
}
