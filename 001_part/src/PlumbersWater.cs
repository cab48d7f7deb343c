/*
 * Raises a water volume by growing its vertical scale each frame from a coroutine, and exposes the
 * collider bounds the player tests against. ResetWater stops any running growth and flattens the
 * water to zero height. StartWaterGrowing starts a coroutine only when none is stored.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PlumbersWater : MonoBehaviour
{

    [SerializeField]
    private Collider2D waterCollider;

    [SerializeField]
    private float waterGrowingSpeed = 2.0f;

    private Coroutine waterGrowingCoroutine;

    public void StartWaterGrowing()
    {
        // The null check stops a second call from adding a second coroutine, which would double
        // the growth rate.
        if (waterGrowingCoroutine == null)
        {
            waterGrowingCoroutine = StartCoroutine(UpdateWaterGrowing());
        }
    }

    public void ResetWater()
    {
        if (waterGrowingCoroutine != null)
        {
            StopCoroutine(waterGrowingCoroutine);
            waterGrowingCoroutine = null;
        }

        // Reset Height
        Vector3 scale = transform.localScale;
        scale.y = 0;
        transform.localScale = scale;
    }

    private IEnumerator UpdateWaterGrowing()
    {
        while (true)
        {
            yield return null;
            
            Vector3 scale = transform.localScale;
            // With a speed of 2 at 60 frames per second, each frame adds about 0.033 to scale y.
            scale.y += Time.deltaTime * waterGrowingSpeed;
            transform.localScale = scale;
        }
    }

    public Bounds GetWaterBounds()
    {
        return waterCollider.bounds;
    }
    
}
