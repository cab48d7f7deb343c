using UnityEngine;

/// <summary>
/// The tiles of one player's dance floor. One tile at a time is lit; the grid says which tile a
/// position stands on.
/// </summary>
public class DiscoDanceFloorGrid : MonoBehaviour
{
    [SerializeField]
    private Transform[] tiles = new Transform[0];

    [SerializeField]
    private float tileRadius = 1.0f;

    [SerializeField]
    private GameObject[] tileLights = new GameObject[0];

    private int litTile = -1;

    public int GetTileCount()
    {
        return tiles.Length;
    }

    public int GetLitTile()
    {
        return litTile;
    }

    /// <summary>
    /// Lights the tile (and turns the others off); -1 turns all off.
    /// </summary>
    public void SetLitTile(int tileIndex)
    {
        litTile = tileIndex;
        for (int i = 0; i < tileLights.Length; i++)
        {
            if (tileLights[i])
            {
                tileLights[i].SetActive(i == tileIndex);
            }
        }
    }

    /// <summary>
    /// The tile the position stands on, or -1 when it is on none.
    /// </summary>
    public int GetTileAt(Vector3 position)
    {
        for (int i = 0; i < tiles.Length; i++)
        {
            if (tiles[i])
            {
                Vector3 offset = position - tiles[i].position;
                offset.y = 0.0f;
                if (offset.sqrMagnitude <= tileRadius * tileRadius)
                {
                    return i;
                }
            }
        }
        return -1;
    }
}
