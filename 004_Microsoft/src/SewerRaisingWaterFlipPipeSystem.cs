/*
 * Opens a row of flip pipes one after another with a fixed delay, and closes them all at once. It
 * adds no server check of its own; each pipe's ServerOpen and ServerClose return early off the
 * server.
 */
using System.Collections;
using UnityEngine;

public class SewerRaisingWaterFlipPipeSystem : MonoBehaviour
{
    //Paameters
    [SerializeField] private SewerRaisingWaterFlipPipe[] flipPipes;
    /// <summary>
    /// Seconds between pipes: with 3 pipes and 1.0, they open at 0, 1 and 2 seconds and the
    /// coroutine ends at 3. A null slot still costs one delay.
    /// </summary>
    [SerializeField] private float delayEach = 1.0f;
    
    //Vars
    private Coroutine openingCoroutine;
    
    //Server Funcs
    public void ServerSetOpen(bool bOpen)
    {
        if (bOpen)
        {
            ServerOpen();
        }
        else
        {
            ServerClose();
        }
    }

    public void ServerOpen()
    {
        if (openingCoroutine != null)
        {
            StopCoroutine(openingCoroutine);
        }
        openingCoroutine = StartCoroutine(Opening());
    }

    public void ServerClose()
    {
        // Stopping the sequence first keeps later pipes from opening after the close.
        if (openingCoroutine != null)
        {
            StopCoroutine(openingCoroutine);
        }

        for (int i = 0; i < flipPipes.Length; i++)
        {
            if (flipPipes[i])
            {
                flipPipes[i].ServerClose();
            }
        }
    }


    //Private
    private IEnumerator Opening()
    {
        WaitForSeconds seconds = new WaitForSeconds(delayEach);

        for (int i = 0; i < flipPipes.Length; i++)
        {
            if (flipPipes[i])
            {
                flipPipes[i].ServerOpen();
            }
            yield return seconds;
        }
    }
}
