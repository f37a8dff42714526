/*
 * Server side of a territory and its gang wars. Initialize gives it a subscription list, so it
 * skips sector tracking and its packets reach subscribers only, and registers it with svManager at
 * its position. StartGangWar opens one war at a time server-wide through svManager.gangWar and
 * sets kill limits and a deadline. The Defend coroutine then polls those counters until a side
 * wins or time runs out, and EndGangWar records the result through SvSetTerritory.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SvTerritory : SvEntity 
{
    [SerializeField]
    protected ShTerritory territory = null;

    [System.NonSerialized]
    public int attackerLimit;
    [System.NonSerialized]
    public int defenderLimit;

    public float attackTime;
    
    [System.NonSerialized]
    public int attackersKilled = 0;
    [System.NonSerialized]
    public int defendersKilled = 0;

    private float endTime = 0;

    public override void Initialize()
    {
        // Created before base.Initialize, so the packets sent there pass through the subscription
        // filter and slot 1 of the activate arguments is false.
        subscribedPlayers = new IDCollection<ShPlayer>();
        svManager.SetTerritory(entity.GetPosition(), territory);
        base.Initialize();
    }
    protected override void ActivateParameters()
    {
        // Four slots: the base method fills 0 and 1, and these add the owner and attacker, which
        // ClTerritory reads in that order.
        if (activateArgs == null) activateArgs = new object[4];

        activateArgs[2] = territory.ownerIndex;
        activateArgs[3] = territory.attackerIndex;

        base.ActivateParameters();
    }

    public void SvSetTerritory(sbyte owner, sbyte attacker)
    {
        territory.ownerIndex = owner;
        territory.attackerIndex = attacker;

        SendToLocalPlayers(Channel.Reliable, ClPacket.SetTerritory, entity.ID, owner, attacker);
    }
    
    public void StartGangWar(sbyte attacker)
    {
        if (!svManager.gangWar)
        {
            svManager.gangWar = true;
            
            int totalTerritories = 0;
            int ownedTerritories = 0;

            // The loop variable shadows the territory field; after the loop, territory again means
            // this territory.
            foreach(ShTerritory territory in svManager.territories)
            {
                if (territory.ownerIndex == attacker)
                {
                    ownedTerritories++;
                }
                totalTerritories++;
            }

            endTime = Time.time + attackTime;
            attackersKilled = 0;
            defendersKilled = 0;
            // With 10 territories and 3 owned by the attacker, the defenders may lose 2 + 3 * 2 =
            // 8 players and the attackers ceil(7 * 0.75) = 6.
            defenderLimit = (2 + ownedTerritories * 2);
            attackerLimit = Mathf.CeilToInt((totalTerritories - ownedTerritories) * 0.75f);

            SvSetTerritory(territory.ownerIndex, attacker);
            StartCoroutine(Defend());

            SendTerritoryStats();
        }
    }
    public void SendTerritoryStats()
    {
        // Sends the kills each side may still take and the whole seconds left.
        SendToAll(Channel.Reliable, ClPacket.TerritoryStats, defenderLimit - defendersKilled, attackerLimit - attackersKilled, (int)(endTime - Time.time));
    }
    public void EndGangWar(sbyte owner)
    {
        svManager.gangWar = false;
        SvSetTerritory(owner, -1);
    }

    IEnumerator Defend()
    {
        WaitForSeconds delay = new WaitForSeconds(0.5f);

        while(Time.time < endTime)
        {
            // Checked every half second, attackers first. The owner keeps the territory when the
            // attackers' losses reach their limit or time runs out; the attacker takes it when the
            // defenders' losses reach theirs.
            if (attackersKilled >= attackerLimit)
            {
                EndGangWar(territory.ownerIndex);
                yield break;
            }
            else if (defendersKilled >= defenderLimit)
            {
                EndGangWar(territory.attackerIndex);
                yield break;
            }
            
            yield return delay;
        }
        
        EndGangWar(territory.ownerIndex);
    }
}
