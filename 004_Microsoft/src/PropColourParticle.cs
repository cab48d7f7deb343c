/*
 * Keeps the start colour and trail colour of its particle systems matching the sibling PropColour,
 * applying the current colour on Start and then every later change through onColourChanged.
 */
using UnityEngine;
using UnityEngine.Events;

public class PropColourParticle : MonoBehaviour
{
    [SerializeField]
    private ParticleSystem[] particleSystems;

    private void Start()
    {
        var propColour = GetComponent<PropColour>();
        OnColourChanged(propColour.GetPrimaryColor());
        propColour.onColourChanged.AddListener(OnColourChanged);
    }

    private void Reset()
    {
        // An editor reset adds the PropColour this component reads from.
        if (!GetComponent<PropColour>())
        {
            gameObject.AddComponent<PropColour>();
        }
    }

    private void OnColourChanged(Color color)
    {
        for (int i = 0; i < particleSystems.Length; i++)
        {
            var main = particleSystems[i].main;
            main.startColor = color;

            var trails = particleSystems[i].trails;
            trails.colorOverLifetime = color;
        }
    }
}
