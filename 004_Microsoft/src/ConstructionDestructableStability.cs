/*
 * Gives each wall piece a score that counts its intact supports lying below it, and breaks the
 * piece when the score drops to zero. A piece recalculates when any support or connected neighbour
 * is destructed (server side) or reset. Requests are grouped through PerFrameManager and run one
 * frame later in a coroutine, so the neighbour's deactivation has already happened. The piece that
 * asked then asks its neighbours to recalculate without passing the request on. A neighbour that
 * breaks as a result raises its own events, and the collapse spreads piece by piece.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class ConstructionDestructableStability : MonoBehaviour
{
    private const int FullSupportScore = 1;
    /// <summary>
    /// A score at or below this breaks the piece; with MaxScore it also sets the range of the gizmo
    /// colour.
    /// </summary>
    private const float MinScore = 0f;
    private const float MaxScore = 5f;
    
    [SerializeField]
    private ConstructionDestructable[] supportDestructables;

    [SerializeField]
    private ConstructionDestructable[] connectedDestructables;

    /// <summary>
    /// Last computed score; a reset of the piece copies it back into stablityScore.
    /// </summary>
    [SerializeField, HawkReadOnly]
    private int bakedStablityScore;

    /// <summary>
    /// Set when an overlapped collider has no ConstructionDestructable on itself or a parent; such
    /// pieces never break in CheckStability.
    /// </summary>
    [SerializeField, HawkReadOnly]
    private bool bIgnoreStablity;
    
    private int stablityScore;

    /// <summary>
    /// Not null while a calculation is waiting. Deactivation stops coroutines, so OnDisable clears
    /// it; otherwise no later calculation could start.
    /// </summary>
    private Coroutine calculateStabilityCoroutine;
    
    private static List<ConstructionDestructable> DestructablesCache = new List<ConstructionDestructable>();

    /// <summary>
    /// Groups all requests in a frame into one callback; the first caller's broadcast choice wins,
    /// so two neighbours breaking in one frame cause one calculation.
    /// </summary>
    private bool bPendingCalculation;
    
    private void Start()
    {
        var destructable = GetComponent<ConstructionDestructable>();
        if (destructable)
        {
            destructable.onReset += OnDestructableReset;
            OnDestructableReset(destructable);
        }

        foreach (var supportDestructable in supportDestructables)
        {
            supportDestructable.onServerDestructedSpawnedData += (x) =>
            {
                CalculateStabilityScore();
            };
            
            supportDestructable.onReset += (x) =>
            {
                CalculateStabilityScore();
            };
        }
        
        foreach (var connectedDestructable in connectedDestructables)
        {
            connectedDestructable.onServerDestructedSpawnedData += (x) =>
            {
                CalculateStabilityScore();
            };
            
            connectedDestructable.onReset += (x) =>
            {
                CalculateStabilityScore();
            };
        }
    }

    private void OnDisable()
    {
        calculateStabilityCoroutine = null;
    }
    
    private void OnDestructableReset(ConstructionDestructable destructable)
    {
        stablityScore = bakedStablityScore;
    }

    /// <summary>
    /// Searches a box 1.5 times the mesh bounds, centred at position plus bounds.center. A
    /// neighbour more than 0.5 lower becomes a support, and any other becomes connected: ours at
    /// y=2 and theirs at y=1 gives 1, so theirs is a support.
    /// </summary>
    private void CalculateStabilitySupport()
    {
        var meshFilter = GetComponent<MeshFilter>();
        if (meshFilter)
        {
            var mesh = meshFilter.sharedMesh;
            Bounds bounds = mesh.bounds;     

            var overlapBoxes = Physics.OverlapBox(transform.position + bounds.center, 
                                                  bounds.extents * 1.5f, 
                                                  transform.rotation,
                                                  int.MaxValue,
                                                  QueryTriggerInteraction.Ignore);

            var connectedDestructables = new List<ConstructionDestructable>();
            var supportedDestructables = new List<ConstructionDestructable>();
            var ourPosition = transform.position;

            bIgnoreStablity = false;
            
            foreach (var overlapBox in overlapBoxes)
            {
                var destructable = overlapBox.GetComponentElseParent<ConstructionDestructable>();
                if (destructable && destructable != this)
                {
                    var theirPosition = destructable.transform.position;
                    if (ourPosition.y - theirPosition.y > 0.5f)
                    {
                        if (!supportedDestructables.Contains(destructable))
                        {
                            supportedDestructables.Add(destructable);
                        }
                    }
                    else
                    {
                        if (!connectedDestructables.Contains(destructable))
                        {
                            connectedDestructables.Add(destructable);
                        }
                    }
                }
                else
                {
                    bIgnoreStablity = true;
                }
            }

            this.connectedDestructables = connectedDestructables.ToArray();
            this.supportDestructables = supportedDestructables.ToArray();
        }
    }

    public void CalculateStabilityScore(bool bBroadcastToConnected = true)
    {
        if (bPendingCalculation) return;
        bPendingCalculation = true;
        PerFrameManager.Run(() =>
        {
            bPendingCalculation = false;
            if (calculateStabilityCoroutine == null && gameObject.activeInHierarchy)
            {
                calculateStabilityCoroutine = StartCoroutine(CalculateStabilityScoreEn(bBroadcastToConnected));
            }
        });
    }
    
    private IEnumerator CalculateStabilityScoreEn(bool bBroadcastToConnected = true)
    {
        // Wait one frame so that objects are destructed first
        yield return null;
        
        CalculateStabilityScore_Internal(bBroadcastToConnected);
        calculateStabilityCoroutine = null;
    }

    /// <summary>
    /// Counts again only while this piece is intact; otherwise the stored score is reused.
    /// Neighbours get false so they do not pass the request on.
    /// </summary>
    private void CalculateStabilityScore_Internal(bool bBroadcastToConnected = true)
    {
        var destructable = GetComponent<ConstructionDestructable>();
        if (destructable && !destructable.IsDestructed())
        {
            DestructablesCache.Clear();
            bakedStablityScore = GetStabilityScore(destructable, DestructablesCache);
        }
        stablityScore = bakedStablityScore;

        if (bBroadcastToConnected)
        {
            foreach (var connectedDestructable in this.connectedDestructables)
            {
                var destructableStability = connectedDestructable.GetComponent<ConstructionDestructableStability>();
                destructableStability.CalculateStabilityScore(false);
            }

            foreach (var supportDestructable in supportDestructables)
            {
                var destructableStability = supportDestructable.GetComponent<ConstructionDestructableStability>();
                destructableStability.CalculateStabilityScore(false);
            }
        }
        
        CheckStability();
    }

    /// <summary>
    /// Each support is counted once if it is intact, is not the starter and lies at least 0.03
    /// lower. For example, two intact supports one unit down give 2, one broken gives 1, and both
    /// broken give 0, which leads to collapse.
    /// </summary>
    private int GetStabilityScore(ConstructionDestructable starter, List<ConstructionDestructable> checkedDestructables)
    {
        int stabilityScore = 0;
     
        foreach (var destructable in supportDestructables)
        {
            if (starter != destructable && !destructable.IsDestructed() && !checkedDestructables.Contains(destructable))
            {
                checkedDestructables.Add(destructable);
                var distance = starter.transform.position.y - destructable.transform.position.y;
                if (distance >= 0.03f)
                {
                    stabilityScore += 1;
                }
            }
        }
        
        return stabilityScore;
    }
    
    private void CheckStability()
    {
        if (stablityScore <= MinScore && !bIgnoreStablity)
        {
            var destructable = GetComponent<ConstructionDestructable>();
            if (destructable)
            {
                // Destruct acts only on the server, so on clients this call has no effect.
                destructable.Destruct(Vector3.down);
            }   
        }
    }

    private void OnDrawGizmos()
    {
        var meshFilter = GetComponent<MeshFilter>();
        if (meshFilter)
        {
            // Maps the score into 0 to 1: a score of 2 gives (2-0)/5 = 0.4, a colour 40% of the
            // way from red to green.
            float alpha = (Mathf.Clamp(Application.isPlaying ? stablityScore : bakedStablityScore,MinScore, MaxScore) - MinScore) / MaxScore;
            
            if (bIgnoreStablity)
            {
                alpha = 1f;
            }
            
            Gizmos.color = Color.Lerp(Color.red, Color.green, alpha);
            Gizmos.DrawMesh(meshFilter.sharedMesh, transform.position, transform.rotation);
        }
    }
}
