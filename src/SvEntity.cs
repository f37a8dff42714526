/*
 * Server-side half of an entity. It registers the entity on Initialize and tracks the grid of
 * sectors around it to decide which nearby players get activate, deactivate and local packets.
 * Every packet goes through SendToPlayer, which drops packets to serverside players or
 * non-subscribers and queues them for players that are holding packets. An entity with a
 * subscribedPlayers collection skips sector tracking and talks only to its subscribers. Destroy
 * and Despawn undo the sector and subscription bookkeeping, and the class also applies explosion
 * damage and effects nearby, charges buyers and restocks inventories toward a saved default.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SvEntity : MonoBehaviour
{
	[SerializeField]
	protected ShEntity entity = null;

    /// <summary>
    /// When non-null, packets from this entity reach only these players and sector tracking is
    /// skipped; when null, nearby sectors decide who hears it.
    /// </summary>
    public IDCollection<ShPlayer> subscribedPlayers;

    [NonSerialized]
    public SvManager svManager;
    [NonSerialized]
    public Sector sector;
    [NonSerialized]
    public MultiDictionary<Transform, int, int, Sector> localSectors = new MultiDictionary<Transform, int, int, Sector>();

    [NonSerialized]
    public bool randomSpawn = false;
    [NonSerialized]
    public bool respawnable = false;
    [NonSerialized]
    public Vector3 originalPosition;
    [NonSerialized]
    public Quaternion originalRotation;
    [NonSerialized]
    public Transform originalParent;

    [NonSerialized]
    public bool holdPackets = false;
    [NonSerialized]
    public List<Packet> packetQueue = new List<Packet>();

    protected string resourcePath;
    /// <summary>
    /// Seconds until Initialize's timer destroys the entity; zero or less starts no timer.
    /// </summary>
    public float destroyAfter;
    public bool destroyEmpty;
    public List<ShInventoryItem> initialItems;

    /// <summary>
    /// Target inventory that RestockAmount moves the real inventory toward, keyed by item index.
    /// </summary>
    private Dictionary<int, ShInventoryItem> defaultItems = new Dictionary<int, ShInventoryItem>();
    public ItemOption[] itemOptions;
    /// <summary>
    /// Reused between calls; subclasses allocate it with their extra slots before calling the base
    /// method, which then keeps the larger array.
    /// </summary>
    protected object[] activateArgs;

    public virtual bool SpawnOK()
    {
        return true;
    }
    protected byte GetOriginalParentIndex()
    {
        return (byte)originalParent.GetSiblingIndex();
    }
    public void SvRelocate(Transform t)
    {
        entity.SetTransform(t.position, t.rotation);
        // Hard update with ID, position and rotation, sent to players in the local sectors or, for
        // subscribed entities, to subscribers.
        SendToLocalAndSelf(Channel.Reliable, ClPacket.UpdateHard, entity.ID, t.position, t.rotation);
    }
    protected virtual void ActivateParameters()
    {
        if (activateArgs == null) activateArgs = new object[2];

        // Slot 0 is the ID and slot 1 is whether the entity has no subscription list; derived
        // classes fill slots 2 and up.
        activateArgs[0] = entity.ID;
        activateArgs[1] = (subscribedPlayers == null);
    }
    public void SendActivateToOther(ShPlayer other)
    {
        if (other != entity)
		{
			// An entity whose position transform is gone is logged, with connection and username
			// for players, and nothing is sent.
			if (entity.GetPositionT() == null)
			{
				Debug.Log("Exception: Null object still active");

				ShPlayer player = entity as ShPlayer;
				if(player)
				{
					Debug.Log(player.svPlayer.connection + " " + player.username);
				}

				return;
			}

            ActivateParameters();
            SendToPlayer(other, Channel.Reliable, ClPacket.ActivateEntity, activateArgs);
        }
    }
    public void SendDeactivateToOther(ShPlayer other)
    {
        if (other != entity)
        {
            SendToPlayer(other, Channel.Reliable, ClPacket.DeactivateEntity, entity.ID);
        }
    }
    public virtual void AddEntityPacket()
    {
        // InitializeParameters allocates the four-slot array of index, ID, position and rotation.
        object[] initializeArgs = null;
        InitializeParameters(ref initializeArgs, false);

        SendToAllOthers(Channel.Reliable, ClPacket.AddEntity, initializeArgs);
    }
    public virtual void Initialize()
    {
        // The add packet goes out before the entity joins the manager's list; non-serverside
        // players are also added to svManager.players, which every broadcast loop walks.
        AddEntityPacket();
        entity.manager.entities.Add(entity);

        if (!IsServerside())
        {
            ShPlayer player = entity as ShPlayer;
            if (player)
            {
                svManager.players.Add(player);
            }
        }

        originalPosition = entity.GetPosition();
        originalRotation = entity.GetRotation();
        originalParent = entity.GetParent();

        entity.SetParent(entity.GetParent());

        if (entity.hasInventory)
        {
            entity.InventoryInitialize();
        }

        entity.DestroyExtras();

        // With destroyAfter set to 30, the entity destroys itself 30 seconds after initializing.
        if (destroyAfter > 0f)
        {
            StartCoroutine(DestroyAfter());
        }
    }
    private IEnumerator DestroyAfter()
    {
        yield return new WaitForSeconds(destroyAfter);
        entity.Destroy();
    }
    public ShExit GetDoor()
    {
        // Returns null for entities outside; otherwise returns the main door of the place they are
        // in.
        if (entity.IsOutside()) return null;
        return entity.GetPlace().mainDoor;
    }

    protected Sector GetEntitySector()
    {
        return svManager.GetSector(entity.GetParent(), entity.GetPosition());
    }

    public virtual IEnumerator CheckLocalSectors()
    {
        // Waits one frame after OnEnable, then places the entity in the sector at its current
        // parent and position.
        yield return null;
        NewSector(GetEntitySector());
    }

    public void AddSubscribedPlayer(ShPlayer player)
    {
        // The player must be added first: SendToPlayer drops packets to non-subscribers, so the
        // add and activate packets below would otherwise never arrive.
        subscribedPlayers.Add(player);

        object[] initializeArgs = null;
        InitializeParameters(ref initializeArgs, false);
        SendToPlayer(player, Channel.Reliable, ClPacket.AddEntity, initializeArgs);

        SendActivateToOther(player);

        player.svPlayer.subscribedEntities.Add(entity);
    }
    public void RemoveSubscribedPlayer(ShPlayer player)
    {
        // Sent before the removal for the same reason; afterwards SendToPlayer would drop it.
        SendToPlayer(player, Channel.Reliable, ClPacket.DestroyEntity, entity.ID);
        subscribedPlayers.Remove(player);
        player.svPlayer.subscribedEntities.Remove(entity);
    }
    public virtual void NewSector(Sector newSector)
    {
        int minX, maxX, minZ, maxZ;
        // The limits are inclusive at the minimum and exclusive at the maximum, as the comparisons
        // and loops below use them.
        newSector.GetSectorLimits(svManager.sectorRange, out minX, out maxX, out minZ, out maxZ);

        List<Sector> removeSectors = new List<Sector>();

        foreach (Sector oldSector in localSectors)
        {
            // A sector is dropped when it is under a different parent or outside the new limits,
            // and players centered there get this entity deactivated. Dropped sectors are
            // collected first so localSectors is not changed while it is enumerated.
            if (oldSector.placeT != entity.GetParent() || oldSector.x < minX || oldSector.x >= maxX || oldSector.z < minZ || oldSector.z >= maxZ)
            {
                foreach (ShEntity centered in oldSector.centered)
                {
                    if (svManager.players.Contains(centered.ID))
                    {
                        SendDeactivateToOther(svManager.players[centered.ID]);
                    }
                }
                oldSector.RemoveControlled(entity);
                removeSectors.Add(oldSector);
            }
        }

        foreach (Sector removeSector in removeSectors)
        {
            localSectors.Remove(removeSector.placeT, removeSector.x, removeSector.z);
        }

        if (sector != null)
        {
            // The entity leaves its old center before joining the new one at the end of this
            // method.
            sector.RemoveCentered(entity);
        }

        for (int x = minX; x < maxX; x++)
        {
            for (int z = minZ; z < maxZ; z++)
            {
                // Missing grid cells are created on demand in the manager's shared map; only cells
                // that are not already local are added, so sectors kept from before send no repeat
                // activations.
                if (!svManager.sectors.ContainsKey(entity.GetParent(), x, z))
                {
                    svManager.sectors[entity.GetParent(), x, z] = new Sector(entity.GetParent(), x, z, svManager.checkSectors);
                }
                if (!localSectors.ContainsKey(entity.GetParent(), x, z))
                {
                    OnAddedSector(x, z);
                }
            }
        }

        // newSector must lie within its own limits, or this lookup finds no local sector.
        sector = localSectors[entity.GetParent(), newSector.x, newSector.z];
        sector.AddCentered(entity);
    }
    protected virtual void OnAddedSector(int x, int z)
    {
        localSectors[entity.GetParent(), x, z] = svManager.sectors[entity.GetParent(), x, z];
        localSectors[entity.GetParent(), x, z].AddControlled(entity);

        // Players centered in the newly added sector are sent an activate for this entity.
        foreach (ShEntity centered in localSectors[entity.GetParent(), x, z].centered)
        {
            if (svManager.players.Contains(centered.ID))
            {
                SendActivateToOther(svManager.players[centered.ID]);
            }
        }
    }

    private void RemoveSectors(bool sendDeactivate)
    {
        // Does nothing for subscribed entities, which track no sectors. Despawn passes true so
        // nearby players deactivate the entity; Destroy passes false because it sends a destroy
        // packet to all others right after.
        if (subscribedPlayers != null)
        {
            return;
        }

        foreach (Sector sector in localSectors)
        {
            if (sendDeactivate)
            {
                foreach (ShEntity centered in sector.centered)
                {
                    if (svManager.players.Contains(centered.ID))
                    {
                        SendDeactivateToOther(svManager.players[centered.ID]);
                    }
                }
            }
            sector.RemoveControlled(entity);
        }

        localSectors.Clear();

        if (sector != null)
        {
            sector.RemoveCentered(entity);
            sector = null;
        }
    }

    protected virtual void SameSector(Sector oldSector)
    {

    }
    
    public virtual void Destroy()
    {
        // Remove returning false means the entity was not registered, for instance on a second
        // Destroy call, and nothing else is undone; otherwise its ID goes back to the queue of
        // available IDs.
        if (entity.manager.entities.Remove(entity))
        {
            svManager.availableIDs.Enqueue(entity.ID);

            if (entity.hasInventory)
            {
                entity.ClearAllViewers();
            }

            if (!IsServerside())
            {
                ShPlayer player = entity as ShPlayer;
                if (player)
                {
                    svManager.players.Remove(player);
                }
            }

            RemoveSectors(false);

            // Goes to every other player, still filtered by subscription inside SendToPlayer.
            SendToAllOthers(Channel.Reliable, ClPacket.DestroyEntity, entity.ID);

            if (subscribedPlayers != null)
            {
                foreach (ShPlayer subscribedPlayer in subscribedPlayers)
                {
                    subscribedPlayer.svPlayer.subscribedEntities.Remove(entity);
                }
                subscribedPlayers.Clear();
            }

            if (respawnable)
            {
                svManager.RespawnEntity(entity);
            }
        }
        else
        {
            Debug.Log("Exception: Entity not found");
        }
    }

    protected T[] GetLocalInRange<T>(float range) where T : ShEntity
    {
        // Scans only entities centered in the local sectors, skipping this one, and keeps those of
        // type T strictly closer than range; an entity with no local sectors finds nothing.
        List<T> localsInRange = new List<T>();

        foreach (Sector localSector in localSectors)
        {
            foreach (ShEntity local in localSector.centered)
            {
                if (local == entity) continue;

                T t = local as T;
                if (t)
                {
                    if (t.Distance(entity) < range)
                    {
                        localsInRange.Add(t);
                    }
                }
            }
        }
        return localsInRange.ToArray();
    }

    public void ExplosionDamage(float range, float damage, bool throughWalls, ShPlayer attacker)
    {
        ShDestroyable[] localsInRange = GetLocalInRange<ShDestroyable>(range);
        foreach (ShDestroyable local in localsInRange)
        {
            if (throughWalls || entity.CanSeeEntity(local))
            {
                Vector3 distance = local.GetOrigin() - entity.GetOrigin();
                // Damage falls off linearly with the distance between origins: with range 12 and
                // damage 400, a target 3 units away takes 9 / 12 * 400 = 300.
                float explosionDamage = (range - distance.magnitude) / range * damage;

                if (!local.IsDead())
                {
                    local.svDestroyable.Damage(DamageIndex.Explosion, explosionDamage, attacker, null);
                }

                ShPhysical physicsLocal = local as ShPhysical;
                if (physicsLocal)
                {
                    if (!physicsLocal.positionRB.isKinematic)
                    {
                        // The push points away from the explosion with a magnitude five times the
                        // damage, 1500 in the example above; dead targets are still pushed, but
                        // kinematic bodies are not.
                        Vector3 explosionForce = distance.normalized * explosionDamage * 5.0f;
                        physicsLocal.svPhysical.SvForce(explosionForce);
                    }
                }
            }
        }
    }
    public void EffectRadius(byte effectIndex, float radius)
    {
        ShPlayer[] localsInRange = GetLocalInRange<ShPlayer>(radius);
        foreach (ShPlayer local in localsInRange)
        {
            local.StartEffect(effectIndex);
        }
    }
    
    public virtual void InitializeParameters(ref object[] initializeArgs, bool isPlayer)
    {
        if (initializeArgs == null) initializeArgs = new object[4];

        // Base slots: 0 entity index, 1 ID, 2 position, 3 rotation.
        initializeArgs[0] = entity.index;
        initializeArgs[1] = entity.ID;

        initializeArgs[2] = entity.GetPosition();
        initializeArgs[3] = entity.GetRotation();
    }
    protected virtual void OnEnable()
    {
        // Only world entities start coroutines here: sector tracking when there is no subscription
        // list, and restocking when the entity has an inventory and is respawnable.
        if (entity.isWorldEntity)
        {
            if (subscribedPlayers == null)
            {
                StartCoroutine(CheckLocalSectors());
            }
            if (entity.hasInventory && respawnable)
            {
                StartCoroutine(RestockItems());
            }
        }
    }
    public virtual bool IsServerside()
    {
        // The base returns true; Initialize and Destroy touch svManager.players only when this is
        // false, and SendToPlayer sends nothing to serverside players.
        return true;
    }
    public void Despawn()
    {
        entity.CleanUp();
        RemoveSectors(true);
        // Deactivating the GameObject also stops its coroutines, such as DestroyAfter and
        // RestockItems; enabling it again runs OnEnable.
        gameObject.SetActive(false);
    }

    public void SvReset(Vector3 position, Quaternion rotation, byte placeIndex)
    {
        // Clients are told before the entity is reset locally; placeIndex selects one of the
        // manager's places as the new parent.
        SendToLocalAndSelf(Channel.Reliable, ClPacket.Reset, entity.ID, position, rotation, placeIndex);
        entity.Reset(position, rotation, entity.manager.places[placeIndex].transform);
    }
    
    public void SendToPlayer(ShPlayer toPlayer, int channel, byte packet, params object[] args)
    {
        if (toPlayer.svPlayer.IsServerside())
        {
            return;
        }

        // Without a subscription list every player qualifies; otherwise only subscribers do.
        if (subscribedPlayers == null || subscribedPlayers.Contains(toPlayer))
        {
            if (toPlayer.svEntity.holdPackets)
            {
                if (channel != Channel.Unreliable)
                {
                    toPlayer.svEntity.packetQueue.Add(new Packet(channel, packet, args));
                }
                return;
            }

            svManager.SendToConnection(toPlayer.svPlayer.connection, channel, packet, args);
            return;
        }
    }
    public void SendToAllOthers(int channel, byte packet, params object[] args)
    {
        foreach (ShPlayer activePlayer in svManager.players)
        {
            // Skips the entity itself when it is a player.
            if (activePlayer != entity)
            {
                SendToPlayer(activePlayer, channel, packet, args);
            }
        }
    }
    public void SendToAll(int channel, byte packet, params object[] args)
    {
        foreach (ShPlayer activePlayer in svManager.players)
        {
            SendToPlayer(activePlayer, channel, packet, args);
        }
    }
    public virtual void SendToLocalAndSelf(int channel, byte packet, params object[] args)
    {
        SendToLocalPlayers(channel, packet, args);
    }
    public void SendToLocalPlayers(int channel, byte packet, params object[] args)
    {
        if (subscribedPlayers != null) //This object has subscribed players, send only to them
        {
            SendToAllOthers(channel, packet, args);
            return;
        }

        // Players centered in any local sector hear the packet, except the entity itself.
        foreach (Sector sector in localSectors)
        {
            foreach (ShEntity centered in sector.centered)
            {
                if (centered != entity)
                {
                    if (svManager.players.Contains(centered.ID))
                    {
                        SendToPlayer(svManager.players[centered.ID], channel, packet, args);
                    }
                }
            }
        }
    }
    public void SendToLocalNonControlled(int channel, byte packet, params object[] args)
    {
        if (subscribedPlayers != null) //This object has subscribed players, send only to them
        {
            SendToAllOthers(channel, packet, args);
            return;
        }

        foreach (Sector sector in localSectors)
        {
            foreach (ShEntity centered in sector.centered)
            {
                // Unlike SendToLocalPlayers, this skips the entity's active controller rather than
                // the entity itself, so the controlling player receives none of these packets.
                if (centered != entity.ActiveController())
                {
                    if (svManager.players.Contains(centered.ID))
                    {
                        SendToPlayer(svManager.players[centered.ID], channel, packet, args);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only the buyer's balance is checked here; where the money goes depends on the transfer mode
    /// RemoveFromMe.
    /// </summary>
    public virtual bool BuyEntity(ShPlayer buyer)
    {
        // An exact balance is enough: with a value of 500, a buyer holding 500 money succeeds.
        if (buyer.MyMoneyCount() >= entity.value)
        {
            buyer.TransferMoney(DeltaInv.RemoveFromMe, entity.value, true);
            return true;
        }
        buyer.svPlayer.SendToSelf(Channel.Unsequenced, ClPacket.GameMessage, "Not enough funds");

        return false;
    }
    public virtual void SvSetOwner(ShPlayer buyer)
    {
    }

    public void AddToDefaultItems(int index, ShItem item, int count)
    {
        ShInventoryItem defaultItem;
        if (defaultItems.TryGetValue(index, out defaultItem))
        {
            // Counts for the same index add up, so 3 and then 2 gives 5; the item from the latest
            // call is kept.
            defaultItems[index] = new ShInventoryItem(item, count + defaultItem.count, 0);
        }
        else
        {
            defaultItems[index] = new ShInventoryItem(item, count, 0);
        }
    }
    public void UpdateDefaultItems()
    {
        // Makes the current inventory the new restock target.
        defaultItems.Clear();
        foreach (KeyValuePair<int, ShInventoryItem> item in entity.myItems)
        {
            AddToDefaultItems(item.Key, item.Value.item, item.Value.count);
        }
    }

    public IEnumerator RestockItems()
    {
        WaitForSeconds delay = new WaitForSeconds(60.0f);
        while(true)
        {
            // Every 60 seconds, 10% of each gap is restocked.
            yield return delay;

            RestockAmount(0.1f);
        }
    }
    public virtual void RestockAmount(float amount)
    {
        List<int> sellItems = new List<int>();

        // Non-default items are gathered first, so no transfer happens while myItems' keys are
        // enumerated, and each is then cut by a rounded-up share: 7 items at 0.1 lose ceil(0.7) =
        // 1.
        foreach (int index in entity.myItems.Keys)
        {
            if (!defaultItems.ContainsKey(index))
            {
                sellItems.Add(index);
            }
        }

        foreach (int index in sellItems)
        {
            entity.TransferItem(DeltaInv.RemoveFromMe, index, Mathf.CeilToInt(entity.MyItemCount(index) * amount), true);
        }

        foreach (ShInventoryItem defaultItem in defaultItems.Values)
        {
            // A surplus is removed rounded up and a shortfall is filled with the negative rounded
            // down, so at least one unit moves on each call: a surplus of 25 removes 3, and a
            // shortfall of 3 adds 1.
            int dif = entity.MyItemCount(defaultItem.item.index) - DefaultItemCount(defaultItem.item.index);
            if (dif > 0)
            {
                dif = Mathf.CeilToInt(dif * amount);
                entity.TransferItem(DeltaInv.RemoveFromMe, defaultItem.item.index, dif, true);
            }
            else if (dif < 0)
            {
                dif = Mathf.FloorToInt(dif * amount);
                entity.TransferItem(DeltaInv.AddToMe, defaultItem.item.index, -dif, true);
            }
        }
    }

    public int DefaultItemCount(int itemIndex)
    {
        return entity.ItemCount(defaultItems, itemIndex);
    }
}
