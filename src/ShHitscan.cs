/*
 * Base for usables that work by ray. HitCheck casts from the player's origin along its forward, up
 * to range. HitComplete routes the result: a client's main player sends a CheckHit packet with
 * rotation, target ID, burst index and network timestamp, while a serverside player applies
 * HitEffect directly. Subclasses supply HitEffect. Use also restarts the muzzle flash on clients.
 */
using UnityEngine;

public abstract class ShHitscan : ShUsable
{
	#region Variables

	[SerializeField] protected ParticleSystem flashParticles;
	[SerializeField] protected DamageIndex damageIndex;
    public float range = 128;

	#endregion
	#region Methods

	public override bool HitCheck(out RaycastHit hit)
	{
        // The hitscan mask covers layers 0, 8, 9 and 10. Hits on the user's own colliders are
        // rejected.
        if(Physics.Raycast(player.originT.position, player.originT.forward, out hit, range, MaskIndex.hitscanMask))
        {
            ShEntity hitTarget = hit.collider.GetComponentInParent<ShEntity>();
            return (hitTarget != player);
        }
        return false;
	}


    protected override void HitComplete(RaycastHit hit)
    {
        ShEntity hitTarget = hit.collider.GetComponentInParent<ShEntity>();

        if (manager.isClient)
        {
            if (player.clPlayer.isMain && hitTarget)
                manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.CheckHit,
                    player.originT.rotation, hitTarget.ID, currentBurst, UnityEngine.Networking.NetworkTransport.GetNetworkTimestamp());
        }
        else if(player.svPlayer.IsServerside())
            HitEffect(hitTarget, player, hit.collider);
    }

    public override void Use()
    {
        base.Use();
        if(manager.isClient && flashParticles)
        {
            // A flash still within its duration is rewound so each shot plays it from the start.
            if (flashParticles.time < flashParticles.main.duration)
                flashParticles.Simulate(0);
            
            flashParticles.Play();
        }
    }

    public abstract void HitEffect(ShEntity hitTarget, ShPlayer source, Collider collider);
    #endregion
}
