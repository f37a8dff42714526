/*
 * Server contact explosive. On any collision while active, it sends a hard pose update to local
 * players and destroys itself. Its update coroutine ends at once, so it sends no periodic updates.
 */
using System.Collections;
using UnityEngine;

public class SvContact : SvExplosion
{
    public SvContact() { }

    protected void OnCollisionEnter(Collision collision)
    {
        if (isActiveAndEnabled)
        {
            SendToLocalPlayers(Channel.Reliable, ClPacket.UpdateHard, new object[] { physical.ID, physical.GetPosition(), physical.GetRotation() });
            physical.Destroy();
        }
    }

    protected override IEnumerator SendUpdatesToPlayers()
    {
        yield break;
    }
}
