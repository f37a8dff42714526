/*
 * Server side of boats, built on SvTransport with its own MoveTo override.
 */
using UnityEngine;

public class SvBoat : SvTransport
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
