/*
 * Job subclasses. On about one server tick call in ten, and only with no current target and no
 * handcuffs, Police, Paramedic and Firefighter each start a search for a criminal, a knocked-out
 * player or a fire; Paramedic and Firefighter also need their tool item and start a client
 * coroutine when the job is set. Mayor registers its player as the server's mayor while it holds
 * the job.
 */
using UnityEngine;

public class Prisoner : Job
{

    public Prisoner()
    {
    }

}

public class Police : Job
{

    public Police()
    {
    }

    public override void ServerCoroutine()
    {
        if (player.svPlayer.IsServerside() && Random.value < 0.1f && !player.svPlayer.targetEntity && !player.IsHandcuffed())
            player.svPlayer.TryFindCriminal();
    }

    public override void ResetJobAI()
    {
        ShPlayer spawnPlayer = player.svPlayer.spawner;
        // The attack chance follows the spawner's wanted level: a wantedNormalized of 0.3 gives
        // about a 30% chance, and the spawner must also be outside and within visible range.
        if (spawnPlayer && spawnPlayer.IsOutside() && Random.value < spawnPlayer.wantedNormalized
            && player.Distance(spawnPlayer) < player.manager.visibleRange)
        {
            player.svPlayer.targetEntity = spawnPlayer;
            if (player.svPlayer.SetState(StateIndex.Attack))
                return;
        }
        // Also the path taken when SetState(StateIndex.Attack) fails.
        base.ResetJobAI();
    }

}

public class Paramedic : Job
{

    public Paramedic()
    {
    }

    public override void ServerCoroutine()
    {
        if (player.svPlayer.IsServerside() && Random.value < 0.1f && !player.svPlayer.targetEntity
            && !player.IsHandcuffed() && player.HasItem(player.manager.defibrillator.index))
            player.svPlayer.TryFindKnockedOut();
    }

    public override void SetJobClient()
    {
        base.SetJobClient();
        player.StartCoroutine(player.clPlayer.UpdateInjured());
    }

}

public class Firefighter : Job
{

    public Firefighter()
    {
    }

    public override void ServerCoroutine()
    {
        if (player.svPlayer.IsServerside() && Random.value < 0.1f && !player.svPlayer.targetEntity
            && !player.IsHandcuffed() && player.HasItem(player.manager.extinguisher.index))
            player.svPlayer.TryFindFire();
    }

    public override void SetJobClient()
    {
        base.SetJobClient();
        player.StartCoroutine(player.clPlayer.UpdateFires());
    }

}

public class Mayor : Job
{

    private ShPlayer targetPlayer;

    public Mayor()
    {
    }

    public override void SetJobServer()
    {
        // Cleared again in RemoveJobServer, so the reference lasts only while this job is held.
        player.manager.svManager.mayor = player;
    }

    public override void RemoveJobServer()
    {
        player.manager.svManager.mayor = null;
    }

}
