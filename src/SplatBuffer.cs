/*
 * Particle effect that, after playing at the hit, switches off every direct child of the slot's
 * object.
 */
using UnityEngine;

public class SplatBuffer : ParticleBuffer
{

    public override void Execute(RaycastHit hit, Transform parent)
    {
        base.Execute(hit, parent);

        // Disable all other effects.
        foreach (Transform particleT in transforms[index].transform)
            particleT.gameObject.SetActive(false);
    }

}
