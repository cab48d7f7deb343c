/*
 * Forwards particle collisions to the ArtStudioModel in its parents, caching the model once found.
 */
using UnityEngine;

public class ArtStudioModelCollision : MonoBehaviour
{
    ArtStudioModel model;
    private void OnParticleCollision(GameObject other)
    {
        if (model == null) {
            model = GetComponentInParent<ArtStudioModel>();
        }
        if (model)
        {
            model.OnParticleCollisionRedirect(other);
        }
    }
}
