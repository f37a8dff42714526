/*
 * Once a second, deals 15 damage to each player within this entity's serialized radius. The loop
 * starts in OnEnable and repeats for as long as the coroutine runs.
 */
using UnityEngine;
using System.Collections;

public class SvDamage : SvDestroyable {
    [SerializeField]
    float radius = 0f;
    
    protected override void OnEnable() {
        base.OnEnable();
        
        StartCoroutine(DamageInside());
    }
    
    IEnumerator DamageInside() {
        WaitForSeconds delay = new WaitForSeconds(1);
        while (true) {
            yield return delay;
            foreach (ShPlayer player in GetLocalInRange<ShPlayer>(radius)) {
                player.svMovable.Damage(DamageIndex.Null, 15f, null, null);
            }
        }
    }
}
