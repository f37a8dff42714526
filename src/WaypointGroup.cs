using System.Collections.Generic;
using UnityEngine;

// A waypoint group that spawns random NPCs on foot
public class WaypointGroup : MonoBehaviour
{
    protected ShManager manager;
    /// <summary>
    /// Spawns by place and sector, one per link of each node, facing the linked node.
    /// </summary>
    [System.NonSerialized] public MultiDictionary<Transform, int, int, IEnumerable<Spawn>> spawns = new MultiDictionary<Transform, int, int, IEnumerable<Spawn>>();
    /// <summary>
    /// One pool per entry of manager.randomInfo, in the same order.
    /// </summary>
    [System.NonSerialized] public List<ShPlayer>[] randomPlayers;
    protected int[] randomPlayerIndex;

    // The nodes are the WaypointNode children of this object, all in the outside place
    public void Initialize(ShManager manager)
    {
        this.manager = manager;
        Transform placeT = manager.places[0].transform;

        foreach (WaypointNode node in GetComponentsInChildren<WaypointNode>())
        {
            node.t = node.transform;
            Vector3 position = node.t.position;
            int x = manager.svManager.GetSectorX(position.x);
            int z = manager.svManager.GetSectorZ(position.z);

            foreach (WaypointNode neighbor in node.neighbors)
            {
                if (!spawns.ContainsKey(placeT, x, z))
                {
                    spawns[placeT, x, z] = new List<Spawn>();
                }

                ((List<Spawn>)spawns[placeT, x, z]).Add(new Spawn(position, Quaternion.LookRotation(neighbor.transform.position - position), neighbor));
            }
        }

        InitializeStartEntities();
    }

    // Every entry gets poolSize players of a random skin, hired into the entry's job
    protected virtual void InitializeStartEntities()
    {
        randomPlayers = new List<ShPlayer>[manager.randomInfo.Length];
        randomPlayerIndex = new int[manager.randomInfo.Length];

        for (int i = 0; i < manager.randomInfo.Length; i++)
        {
            randomPlayers[i] = new List<ShPlayer>();

            for (int j = 0; j < manager.randomInfo[i].poolSize; j++)
            {
                ShPlayer npc = manager.svManager.AddRandomSpawn(manager.skinPrefabs[Random.Range(0, manager.skinPrefabs.Length)]) as ShPlayer;
                npc.svPlayer.SvSetJob(npc.jobs[manager.randomInfo[i].jobIndex], true, false);
                randomPlayers[i].Add(npc);
            }
        }
    }

    // Spawns from the pool of random players, if one is available.
    public virtual void SpawnRandom(int x, int z, ShPlayer spawner)
    {
        if (!spawns.ContainsKey(manager.places[0].transform, x, z))
        {
            return;
        }

        foreach (Spawn spawn in spawns[manager.places[0].transform, x, z])
        {
            if (Random.value < AdjustedSpawnRate<ShPlayer>(x, z, 10.0f))
            {
                int spawnIndex;
                ShPlayer npc = GetAvailable(spawn.position, randomPlayers, randomPlayerIndex, out spawnIndex);

                if (npc)
                {
                    npc.svPlayer.SpawnBot(spawn.position, spawn.rotation, manager.places[0], spawn.nextWaypoint, spawner, null, null);
                }
            }
        }
    }

    /// <summary>
    /// Falls from 1 with no T in range of the sector to 0 at limit of them.
    /// </summary>
    protected float AdjustedSpawnRate<T>(int x, int z, float limit) where T : ShEntity
    {
        Transform placeT = manager.places[0].transform;
        int count = manager.svManager.sectors.ContainsKey(placeT, x, z) ? manager.svManager.sectors[placeT, x, z].AreaTypeCount(typeof(T)) : 0;

        return 1.0f - count / limit;
    }

    /// <summary>
    /// On a gang's territory the pool of that gang's job is used; elsewhere a pool is picked with
    /// the odds of its job's spawnRate.
    /// </summary>
    protected ShPlayer GetAvailable(Vector3 position, List<ShPlayer>[] pools, int[] poolIndex, out int spawnIndex)
    {
        spawnIndex = -1;
        ShTerritory territory = manager.svManager.GetTerritory(position);
        float total = 0;

        for (int i = 0; i < pools.Length; i++)
        {
            if (territory && territory.ownerIndex >= 0 && manager.randomInfo[i].jobIndex == manager.gangs[territory.ownerIndex].jobIndex)
            {
                spawnIndex = i;
                return GetAvailable(pools, poolIndex, spawnIndex);
            }

            total += manager.jobInfo[manager.randomInfo[i].jobIndex].spawnRate;
        }

        float pick = Random.value * total;

        for (int i = 0; i < pools.Length; i++)
        {
            pick -= manager.jobInfo[manager.randomInfo[i].jobIndex].spawnRate;

            if (pick < 0)
            {
                spawnIndex = i;
                return GetAvailable(pools, poolIndex, spawnIndex);
            }
        }

        return null;
    }

    // Next inactive entity of the pool, going round from where the last search stopped
    protected T GetAvailable<T>(List<T>[] pools, int[] poolIndex, int spawnIndex) where T : ShEntity
    {
        List<T> pool = pools[spawnIndex];

        for (int i = 0; i < pool.Count; i++)
        {
            T entity = pool[poolIndex[spawnIndex]];
            poolIndex[spawnIndex] = (poolIndex[spawnIndex] + 1) % pool.Count;

            if (!entity.gameObject.activeSelf)
            {
                return entity;
            }
        }

        return null;
    }
}
