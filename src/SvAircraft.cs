/*
 * Shared server base for airplanes and helicopters, derived from SvTransport.
 */
using UnityEngine;

public abstract class SvAircraft : SvTransport
{
    private bool IsBlocked(out RaycastHit raycastHit)
    {
        raycastHit = new RaycastHit();
        return false;
    }

    protected override void MoveTo(Vector3 next, Vector3 nextNext)
    {
    }
}
