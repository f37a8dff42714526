/*
 * Client side of a territory. It reads the owner and attacker gang indexes when the entity
 * activates or when a change arrives, and paints the sprite in the owner's gang color. It shows
 * attack, defense and takeover messages to the local player, and while an attack runs it flashes
 * the sprite between the two gang colors. The shared territory object holds the current indexes,
 * and they are written only after the messages are chosen, so the old owner can still be compared.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class ClTerritory : ClEntity
{
    [SerializeField]
    protected ShTerritory territory = null;
    [SerializeField]
    protected SpriteRenderer sprite = null;

    public override void ClActivateEntity(NetworkReader reader)
    {
        base.ClActivateEntity(reader);
        // The owner byte is read before the attacker byte, matching the order SvTerritory puts
        // them in its activate arguments; newAction is false, so a player who arrives during a war
        // sees the state without any messages.
        ClSetTerritory(reader.ReadSByte(), reader.ReadSByte(), false);
    }

    public void ClSetTerritory(sbyte ownerIndex, sbyte attackerIndex, bool newAction)
    {
        Gang owner = territory.manager.gangs[ownerIndex];
        sprite.color = owner.gangColor;

        // A negative attacker index means no attack is under way.
        if (attackerIndex >= 0)
        {
            Gang attacker = territory.manager.gangs[attackerIndex];
            if (newAction)
            {
                clManager.ShowGameMessage(clManager.myPlayer.jobs[attacker.jobIndex].info.jobName + " attacking " + clManager.myPlayer.jobs[owner.jobIndex].info.jobName + " territory - Check Map (Default: M)");
                if (clManager.myPlayer.IsGangster())
                {
                    if (clManager.myPlayer.job.info.gangIndex == attackerIndex)
                    {
                        clManager.ShowGameMessage("Help your gang attack!");
                    }
                    else if (clManager.myPlayer.job.info.gangIndex == ownerIndex)
                    {
                        clManager.ShowGameMessage("Help your gang defend!");
                    }
                }
            }

            StartCoroutine(FlashColors());
        }
        else if (newAction)
        {
            // territory.ownerIndex still holds the previous owner here because it is only
            // overwritten at the end of this method; an unchanged owner means the attack failed.
            if (territory.ownerIndex == ownerIndex)
            {
                clManager.ShowGameMessage(clManager.myPlayer.jobs[owner.jobIndex].info.jobName + " defended their territory");
            }
            else
            {
                Gang oldOwner = territory.manager.gangs[territory.ownerIndex];
                clManager.ShowGameMessage(clManager.myPlayer.jobs[owner.jobIndex].info.jobName + " took a territory from " + clManager.myPlayer.jobs[oldOwner.jobIndex].info.jobName);
            }
        }

        territory.ownerIndex = ownerIndex;
        territory.attackerIndex = attackerIndex;
    }

    IEnumerator FlashColors()
    {
        // Skipping one frame lets ClSetTerritory store the new attacker index first, since a
        // coroutine runs up to its first yield inside StartCoroutine.
        yield return null;

        while (territory.attackerIndex >= 0)
        {
            // The blend factor is the fractional part of Time.time, so the color sweeps from owner
            // to attacker once per second and then snaps back; at Time.time 12.25 it is a quarter
            // of the way. The loop ends once attackerIndex is set negative.
            sprite.color = Color.Lerp(entity.manager.gangs[territory.ownerIndex].gangColor, entity.manager.gangs[territory.attackerIndex].gangColor, Time.time - Mathf.Floor(Time.time));
            yield return new WaitForFixedUpdate();
        }
    }
}
