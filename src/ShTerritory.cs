/*
 * Shared territory state: owner gang index and attacker index, -1 when none.
 */
using UnityEngine;

public class ShTerritory : ShEntity
{
    public ClTerritory clTerritory;
    public SvTerritory svTerritory;

    public sbyte ownerIndex;
    [System.NonSerialized]
    public sbyte attackerIndex = -1;
}
