/// <summary>
/// A road node that links the end of one road to the start of another.
/// </summary>
public class RoadNodeBridge : RoadNode
{
}
