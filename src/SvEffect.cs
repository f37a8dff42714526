/*
 * Server effect that applies its effect index over its radius just before the base destroy.
 */
using UnityEngine;

public class SvEffect : SvThrown
{
    public byte effectIndex;
    public float radius;

    public SvEffect() { }

    public override void Destroy()
    {
        EffectRadius(effectIndex, radius);
        base.Destroy();
    }
}
