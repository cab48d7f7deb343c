/// <summary>
/// The node where a road enters a junction; the junction's traffic lights open and close the
/// roads that lead on from it.
/// </summary>
public class RoadJunctionNodeStart : RoadNodeRoadDecider
{
    private readonly System.Collections.Generic.List<RoadNodeBase> nextNodes = new System.Collections.Generic.List<RoadNodeBase>();

    public void EnableNextNodes()
    {
        SetNextNodesCanMoveTo(true);
    }

    public void DisableNextNodes()
    {
        SetNextNodesCanMoveTo(false);
    }

    private void SetNextNodesCanMoveTo(bool bCanMoveTo)
    {
        nextNodes.Clear();
        GetConnectedNodes(nextNodes);
        for (int i = 0; i < nextNodes.Count; i++)
        {
            nextNodes[i].SetCanMoveToNode(bCanMoveTo);
        }
    }
}
