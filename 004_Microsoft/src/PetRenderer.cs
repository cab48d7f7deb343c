/*
 * Shows or hides every renderer found under the pet at Awake, skipping destroyed ones, and passes
 * the same visibility to the pet's name.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PetRenderer : MonoBehaviour
{
    private Renderer[] renderers;
    private Pet pet;

    private void Awake()
    {
        renderers = GetComponentsInChildren<Renderer>();
        pet = GetComponent<Pet>();
    }

    public void SetVisible(bool bVisible)
    {
        for(int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer)
            {
                renderer.enabled = bVisible;
            }
        }

        pet.SetPetNameVisible(bVisible);
    }
}
