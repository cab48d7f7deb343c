/// <summary>
/// Marker component that lets a story slot recognise an object as a placeable piece.
/// </summary>
public class DreamBedRoomStoryPiece : HawkNetworking.HawkNetworkSubBehaviour
{

}
