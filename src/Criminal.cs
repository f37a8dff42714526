using UnityEngine;

public class Criminal : Job
{

    public Criminal()
    {
    }

    public override void ServerCoroutine()
    {
        // About a 1% chance per call, and only when serverside, out of transport and in the Waypoint state.
        if (player.svPlayer.IsServerside() && Random.value < 0.01f && !player.curTransport
            && player.svPlayer.currentState != null && player.svPlayer.currentState.index == StateIndex.Waypoint)
            player.svPlayer.TryFindVictim();
    }

}
