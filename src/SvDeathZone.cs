/*
 * Every 3 s, deals 10 damage to each subscribed player who is farther from the entity than the
 * linked ShDeathZone's current radius. As that radius shrinks, more players end up outside.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.Collections;

public class SvDeathZone : SvEntity {
    public ShDeathZone deathZone;
    
    protected override void OnEnable() {
        base.OnEnable();
        
        StartCoroutine(DamageOutside());
    }
    
    IEnumerator DamageOutside() {
        WaitForSeconds delay = new WaitForSeconds(3);
        while (true) {
            yield return delay;
            foreach (ShPlayer player in subscribedPlayers) {
                // The distance is compared with the live radius, which ShDeathZone reduces every
                // physics step.
                if (entity.Distance(player) > deathZone.radius) {
                    player.svPlayer.Damage(DamageIndex.Null, 10f, null, null);
                }
            }
        }
    }
}
