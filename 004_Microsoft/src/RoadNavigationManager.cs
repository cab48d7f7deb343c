/*
 * CalculatePath snaps both ends to their nearest road nodes, runs FindRoute between them, and
 * wraps the node positions in the exact start and end points. FindRoute keeps its open and closed
 * sets per call; only connectedCache lives between calls. The callback runs synchronously, before
 * CalculatePath returns.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Finds a route along the roads between two points (A* over the road nodes) and hands it to the
/// caller's callback in the caller's path list.
/// </summary>
[UnitySingleton(UnitySingletonAttribute.Type.CreateOnNewGameObject, true, "", false, true)]
public class RoadNavigationManager : UnitySingleton<RoadNavigationManager>
{
    /// <summary>
    /// Reused by FindRoute for each expanded node's neighbours and cleared before every fill, so no
    /// list is allocated per node.
    /// </summary>
    private readonly List<RoadNodeBase> connectedCache = new List<RoadNodeBase>();

    /// <summary>
    /// Fills pathCache with from, the road nodes of the shortest route and to, then calls
    /// callback(caller, pathCache). Without roads the path is the straight line from, to.
    /// </summary>
    public void CalculatePath(object caller, Vector3 from, Vector3 to, RoadNavigationCalculate callback, List<Vector3> pathCache)
    {
        // A null pathCache gets a fresh list. Otherwise the caller's list is overwritten, so any
        // path it held before is lost.
        List<Vector3> path = pathCache ?? new List<Vector3>();
        path.Clear();
        path.Add(from);

        // Every road node in the scene is scanned on each call. With none, both lookups give null
        // and the path is only from and to.
        RoadNodeBase[] nodes = FindObjectsOfType<RoadNodeBase>();
        RoadNodeBase startNode = GetClosest(nodes, from);
        RoadNodeBase endNode = GetClosest(nodes, to);
        if (startNode && endNode)
        {
            List<RoadNodeBase> route = FindRoute(startNode, endNode);
            // Null means no link from startNode reaches endNode, and the path falls back to from
            // and to. When both ends snap to the same node, the route is that one node.
            if (route != null)
            {
                for (int i = 0; i < route.Count; i++)
                {
                    path.Add(route[i].transform.position);
                }
            }
        }

        path.Add(to);
        callback?.Invoke(caller, path);
    }

    private static RoadNodeBase GetClosest(RoadNodeBase[] nodes, Vector3 position)
    {
        RoadNodeBase closest = null;
        float closestDistance = float.MaxValue;
        for (int i = 0; i < nodes.Length; i++)
        {
            // Squared distance keeps the same order as plain distance without a square root; on a
            // tie the earlier node stays.
            float distance = (nodes[i].transform.position - position).sqrMagnitude;
            if (distance < closestDistance)
            {
                closestDistance = distance;
                closest = nodes[i];
            }
        }
        return closest;
    }

    private List<RoadNodeBase> FindRoute(RoadNodeBase start, RoadNodeBase end)
    {
        Dictionary<RoadNodeBase, float> costs = new Dictionary<RoadNodeBase, float> { { start, 0.0f } };
        Dictionary<RoadNodeBase, RoadNodeBase> parents = new Dictionary<RoadNodeBase, RoadNodeBase>();
        HashSet<RoadNodeBase> closed = new HashSet<RoadNodeBase>();
        List<RoadNodeBase> open = new List<RoadNodeBase> { start };

        while (open.Count > 0)
        {
            int bestIndex = 0;
            float bestScore = float.MaxValue;
            for (int i = 0; i < open.Count; i++)
            {
                // The score is the cost so far plus the straight-line distance to end. Example:
                // cost 10 at 5 units from end scores 15 and is taken before cost 4 at 12 units,
                // which scores 16. The open list is scanned linearly on every step.
                float score = costs[open[i]] + Vector3.Distance(open[i].transform.position, end.transform.position);
                if (score < bestScore)
                {
                    bestScore = score;
                    bestIndex = i;
                }
            }

            RoadNodeBase current = open[bestIndex];
            open.RemoveAt(bestIndex);
            if (current == end)
            {
                List<RoadNodeBase> route = new List<RoadNodeBase> { end };
                // Walks parents back from end, inserting each at the front; start never gets a
                // parent, which ends the loop.
                while (parents.TryGetValue(route[0], out RoadNodeBase parent))
                {
                    route.Insert(0, parent);
                }
                return route;
            }
            closed.Add(current);

            connectedCache.Clear();
            current.GetConnectedNodes(connectedCache);
            for (int i = 0; i < connectedCache.Count; i++)
            {
                RoadNodeBase next = connectedCache[i];
                // Skipping closed nodes means each node is expanded at most once.
                if (!next || closed.Contains(next))
                {
                    continue;
                }

                float cost = costs[current] + Vector3.Distance(current.transform.position, next.transform.position);
                // Only a cheaper cost to next replaces its cost and parent, and a node already in
                // the open list is not added twice.
                if (!costs.TryGetValue(next, out float knownCost) || cost < knownCost)
                {
                    costs[next] = cost;
                    parents[next] = current;
                    if (!open.Contains(next))
                    {
                        open.Add(next);
                    }
                }
            }
        }
        return null;
    }
}
