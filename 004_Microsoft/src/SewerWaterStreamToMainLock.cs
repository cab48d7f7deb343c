/*
 * Empty marker component; its presence on an object keeps SewerWaterStreamToMain from capturing
 * it.
 */
using UnityEngine;

public class SewerWaterStreamToMainLock : MonoBehaviour
{
    private void Start()
    {
        
    }

    private void Update()
    {
        
    }
}
