/*
 * Keeps a pool of vehicles for each random spawn group, and when a map cell is spawned it pairs a
 * free NPC with a free vehicle from the same group at each spawn point. InitializeStartEntities
 * must run before SpawnRandom, because it builds randomTransports and randomTransportIndex.
 * SpawnRandom rolls against an adjusted rate for each spawn, takes an NPC through GetAvailable,
 * and uses the group index that call returns to choose the vehicle list.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// A waypoint group that spawns vehicles and enters with random NPCs
[System.Serializable]
public class VehicleWaypointGroup : WaypointGroup
{
    /// <summary>
    /// Entry i matches manager.randomInfo[i]; a group with no vehicles keeps an empty list.
    /// </summary>
    [System.NonSerialized] public List<ShTransport>[] randomTransports;
    protected int[] randomTransportIndex;

    protected override void InitializeStartEntities()
    {
        base.InitializeStartEntities();
        randomTransports = new List<ShTransport>[manager.randomInfo.Length];
        randomTransportIndex = new int[manager.randomInfo.Length];

        for (int i = 0; i < randomTransports.Length; i++)
        {
            randomTransports[i] = new List<ShTransport>();
        }
        
        for (int i = 0; i < manager.randomInfo.Length; i++)
        {
            if (manager.randomInfo[i].vehicles.Length > 0)
            {
                // Fills poolSize vehicles, each picked uniformly; with three vehicles,
                // Random.Range(0, 3) gives 0, 1 or 2.
                for (int j = 0; j < manager.randomInfo[i].poolSize; j++)
                {                    
                    ShEntity entity = manager.svManager.AddRandomSpawn(manager.randomInfo[i].vehicles[Random.Range(0, manager.randomInfo[i].vehicles.Length)]);
                    randomTransports[i].Add(entity as ShTransport);
                }
            }
        }
    }

    // Spawns from the pool of random spawns, if one is available.
    public override void SpawnRandom(int x, int z, ShPlayer spawner)
    {
        if (!spawns.ContainsKey(manager.places[0].transform, x, z))
        {
            return;
        }

        foreach (Spawn spawn in spawns[manager.places[0].transform, x, z])
        {
            if (Random.value < AdjustedSpawnRate<ShTransport>(x, z, 10.0f))
            {
                int spawnIndex;
                ShPlayer npc = GetAvailable(spawn.position, randomPlayers, randomPlayerIndex, out spawnIndex);

                // spawnIndex ties the vehicle group to the group the NPC came from.
                if (npc && manager.randomInfo[spawnIndex].vehicles.Length > 0)
                {
                    ShTransport transport = GetAvailable(randomTransports, randomTransportIndex, spawnIndex);

                    if (transport)
                    {
                        Bounds bounds = transport.svTransport.meshFilter.mesh.bounds;

                        // The mesh bounds are rotated to the spawn rotation. Any overlap ends the
                        // whole call, so the cell's remaining spawns are not tried.
                        if (Physics.CheckBox(spawn.position + spawn.rotation * bounds.center, bounds.extents, spawn.rotation, MaskIndex.physicalMask))
                        {
                            return;
                        }

                        transport.Spawn(spawn.position, spawn.rotation, manager.places[0].transform);
                        npc.svPlayer.SpawnBot(spawn.position, spawn.rotation, manager.places[0], spawn.nextWaypoint, spawner, transport, null);
                    }
                }
            }
        }
    }
}
