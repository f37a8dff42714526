/*
 * Runs the server side of one player, either a connected client or a bot driven on the server; the
 * connection field tells the two apart. Each client request arrives in an Sv handler. The handler
 * first checks distance, capability and the open inventory, then changes state on ShPlayer and
 * tells the affected clients through SendToSelf, SendToLocalAndSelf or SendToAll. Bots instead run
 * the state machine in states: SetState switches it and Update steps it every frame, while
 * FindTarget picks targets and the NavMesh and waypoint helpers pick routes. A one-second
 * ServerLoop ticks the job and the offenses, and on every thirtieth tick the needs of a client
 * player. Save writes a PlayerData, and a load is applied in two steps: ApplyPrePlayerData runs
 * before registration and ApplyPostPlayerData after it.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Networking;

/// <summary>
/// Server side of a player: its connection and save, the AI of serverside players, and the
/// handlers for everything a client asks of the server.
/// </summary>
public class SvPlayer : SvMovable
{
    /// <summary>
    /// The shared player this server side drives; the manager property and nearly every check below
    /// read through it.
    /// </summary>
    [SerializeField]
    protected ShPlayer player;

    /// <summary>
    /// Radius that FindTarget searches for targets, and the cap TargetInRange puts on a hitscan
    /// weapon's reach.
    /// </summary>
    public float pathfindRange = 30f;
    /// <summary>
    /// Distance that still counts as being at the origin in IsOffOrigin, and the reach
    /// TargetInRange uses when the item in hand is not hitscan.
    /// </summary>
    public float waypointRange = 3f;
    /// <summary>
    /// SvJump multiplies this by the body's mass before passing it to SvForce, so the force sent
    /// grows with the mass.
    /// </summary>
    [SerializeField]
    private float jumpVelocity = 6f;
    // The job a placed player holds from the start; a boss gives its own.
    [SerializeField]
    private byte startJob;

    /// <summary>
    /// Holds Connection.Serverside for bots, which is exactly what IsServerside compares against.
    /// Any other value names a client connection: it is handed to the network transport for lag
    /// estimates in SvCheckHit, and to Kick and Disconnect by the admin handlers.
    /// </summary>
    [System.NonSerialized]
    public int connection = Connection.Serverside;
    /// <summary>
    /// Kept only to be written into the save and read back in ApplyPrePlayerData; nothing in this
    /// class compares it.
    /// </summary>
    [System.NonSerialized]
    public int passhash;
    /// <summary>
    /// One chosen option index per WearableType slot. SetInitialWearables reads it, and a missing,
    /// short or out-of-range entry falls back to that slot's empty wearable.
    /// </summary>
    [System.NonSerialized]
    public byte[] wearableIndices;
    /// <summary>
    /// The loaded save, or null for a new player. Initialize uses the null case to decide whether
    /// to hand out the citizen job and the default stats.
    /// </summary>
    [System.NonSerialized]
    public PlayerData playerData;
    /// <summary>
    /// Key of this player's apartment copy in the apartment's clones map. RemoveApartment drops
    /// that key and queues it back into availableOffsets for reuse.
    /// </summary>
    [System.NonSerialized]
    public byte ownedOffset;
    /// <summary>
    /// Entities that list this player among their subscribers. Destroy loops over a copy, so the
    /// set can change while each entity unsubscribes.
    /// </summary>
    [System.NonSerialized]
    public HashSet<ShEntity> subscribedEntities = new HashSet<ShEntity>();

    // AI
    [System.NonSerialized]
    public State[] states;
    /// <summary>
    /// Stays null until the first successful SetState. Update runs no AI while it is null.
    /// </summary>
    [System.NonSerialized]
    public State currentState;
    /// <summary>
    /// The entity the attack, rob, revive and extinguish states act on. TryTarget and the damage
    /// reaction set it before calling SetState, so the entered state already sees it.
    /// </summary>
    [System.NonSerialized]
    public ShEntity targetEntity;
    /// <summary>
    /// The player passed in by SpawnBot; this class only stores it.
    /// </summary>
    [System.NonSerialized]
    public ShPlayer spawner;
    /// <summary>
    /// Kept as a byte because it is copied onto the mode field of whatever the player actively
    /// controls.
    /// </summary>
    [System.NonSerialized]
    public byte AIMoveMode;
    [System.NonSerialized]
    public bool onWaypoints;
    /// <summary>
    /// Set between a bot's spawn and its first AI update, so its new waypoint route survives the
    /// state change.
    /// </summary>
    [System.NonSerialized]
    public bool preFrame;
    /// <summary>
    /// One NavMeshPath reused for every GetPath call, so pathing allocates no new path object.
    /// </summary>
    [System.NonSerialized]
    public NavMeshPath navPath = new NavMeshPath();
    /// <summary>
    /// Fixed buffer of 32 corners, filled outside this class from navPath.
    /// </summary>
    [System.NonSerialized]
    public Vector3[] corners = new Vector3[32];
    /// <summary>
    /// GetPath sets this to 1, because corner 0 of a fresh path is the starting point.
    /// </summary>
    [System.NonSerialized]
    public int cornerIndex;
    /// <summary>
    /// A bot's waypoint target together with the next one after it; GetNextWaypoint shifts the pair
    /// forward by one node.
    /// </summary>
    [System.NonSerialized]
    public WaypointNode nextWaypoint;
    [System.NonSerialized]
    public WaypointNode nextNextWaypoint;

    // The open inventory is named by the packet that opened it: View, Searching, Shopping or
    // ShowTradeInventory.
    private byte inventoryPacket;
    /// <summary>
    /// True once this side has finalized the open trade. SvFinalizeTrade checks the partner's flag
    /// to detect the second finalize; OpenTrade and EndTrade clear it.
    /// </summary>
    private bool finalized;
    /// <summary>
    /// The player this one last asked to trade with. A trade only opens when the other side's field
    /// points back at this player.
    /// </summary>
    private ShPlayer tradeRequest;
    /// <summary>
    /// The ATM last opened. Deposits and withdrawals re-check nearness to it on every call, so
    /// walking away ends access without a close packet.
    /// </summary>
    private ShEntity bankATM;
    /// <summary>
    /// The bank account, held only here. It is saved and loaded with the player, sent in the ATM
    /// menu, and shown under F2.
    /// </summary>
    private int bankBalance;
    // Hunger, thirst, energy and addiction by StatsIndex, 1 when satisfied.
    private float[] stats = { 1f, 1f, 1f, 1f };
    /// <summary>
    /// How much the addiction stat drops on each 30-second stats tick. Each drug taken raises it by
    /// 0.01, and it is never lowered in this class.
    /// </summary>
    private float addictionRate;
    /// <summary>
    /// Absolute Time.time at which the sentence ends. Save turns it into time left, since Time.time
    /// restarts with the server.
    /// </summary>
    private float jailEndTime;
    /// <summary>
    /// True while this player is counted in its job's info.count. SvSetJob and Destroy decrement
    /// only when it is set, so a player is never uncounted twice.
    /// </summary>
    private bool jobCounted;
    /// <summary>
    /// Index into svManager.buyerTypes, picked at random for bots. For a merchant it decides what
    /// the shop buys and which message it greets with.
    /// </summary>
    private int buyerIndex;
    /// <summary>
    /// The function key whose menu is open, or 0 when none is.
    /// </summary>
    private byte functionKey;
    /// <summary>
    /// Start of the current 0.1-second hit window in SvCheckHit.
    /// </summary>
    private float hitTime;
    /// <summary>
    /// Bitmask of burst numbers already counted in the current hit window; bit n stands for burst
    /// n.
    /// </summary>
    private int hitBursts;
    // Requesters whose item this player has picked up for delivery.
    private HashSet<ShPlayer> deliveries = new HashSet<ShPlayer>();

    private ShManager manager => player.manager;

    #region Life cycle

    public override void Initialize()
    {
        // The order of this array must match the StateIndex constants, because SetState looks
        // states up by those numbers; each state is also told its own index.
        states = new State[] { new State(), new UnstuckState(), new PullOverState(), new FreezeState(), new FleeState(),
            new ArrestedState(), new WaypointState(), new StopState(), new DriveState(), new AttackState(), new ChaseAttack(),
            new RobState(), new ChaseRob(), new WaitState(), new ReviveState(), new ChaseRevive(), new ExtinguishState(),
            new ChaseExtinguish() };

        for (int i = 0; i < states.Length; i++)
        {
            states[i].Initialize(player, i);
        }

        base.Initialize();

        // Bots get a random name and buyer type and then stop; nothing is sent to a client for
        // them.
        if (IsServerside())
        {
            // Random.Range with int bounds excludes the upper bound, so any name can be drawn and
            // the index stays in range.
            player.username = svManager.names[Random.Range(0, svManager.names.Length)];
            buyerIndex = Random.Range(0, svManager.buyerTypes.Length);

            // Random spawns wait in their pool; the rest hold their post from the start.
            if (!randomSpawn)
            {
                // startJob indexes player.jobs; ResetAI then either starts the job's routine or
                // makes the bot hold its post.
                player.job = player.jobs[startJob];
                ResetAI();
            }
            return;
        }

        // For a client, the world is sent first; territories, admin status, time, job, stats and
        // the server info follow in that order.
        SendWorld();

        foreach (ShTerritory territory in svManager.territories)
        {
            territory.svTerritory.AddSubscribedPlayer(player);
        }

        // The admin list is refreshed before the check, so a name added since the last join is
        // recognized.
        svManager.UpdateAdmins();
        player.admin = svManager.admins.Contains(player.username);
        if (player.admin)
        {
            SendToSelf(Channel.Reliable, ClPacket.SetAdmin);
        }

        // Lets the client sync its clock: the time scale, the manager's game time and a transport
        // timestamp.
        SendToSelf(Channel.Reliable, ClPacket.UpdateTime, Time.timeScale, manager.time, NetworkTransport.GetNetworkTimestamp());

        // A loaded player gets its job and stats from its save instead.
        if (playerData == null)
        {
            SvSetJob(player.jobs[JobIndex.Citizen], true, false);
            SendStats();
        }

        // The server info file is read from disk again on every join, so edits show up without a
        // restart.
        SendToSelf(Channel.Reliable, ClPacket.ServerInfo, File.ReadAllText(svManager.serverInfoFile));
    }

    /// <summary>
    /// The new client learns every entity, each player's job, item in hand and wearables, and
    /// last its own player, which ends its load.
    /// </summary>
    private void SendWorld()
    {
        // Collects every entity except this player that has no subscriber set; only those are
        // announced here.
        List<ShEntity> world = new List<ShEntity>();
        foreach (ShEntity entity in manager.entities)
        {
            if (entity != player && entity.svEntity.subscribedPlayers == null)
            {
                world.Add(entity);
            }
        }

        // The count goes out first, so the client can show progress while the AddEntity packets
        // arrive.
        SendToSelf(Channel.Reliable, ClPacket.ProgressMenu, world.Count);

        // The apartment copies made before this player came, as SvApartment tells every client.
        foreach (ShApartment apartment in svManager.apartments)
        {
            foreach (KeyValuePair<byte, Place> clone in apartment.svApartment.clones)
            {
                // Each clone is sent as the copy's place index, the original apartment's place
                // index, and the offset key that names the copy.
                SendToSelf(Channel.Reliable, ClPacket.CloneInterior, clone.Value.GetIndex(), apartment.svApartment.place.GetIndex(), clone.Key);
            }
        }

        foreach (ShEntity entity in world)
        {
            object[] initializeArgs = null;
            // isPlayer is false for every other entity; only the final packet for this player sets
            // it.
            entity.svEntity.InitializeParameters(ref initializeArgs, false);
            SendToSelf(Channel.Reliable, ClPacket.AddEntity, initializeArgs);

            ShPlayer other = entity as ShPlayer;
            if (other)
            {
                // Players also need their job, the item in hand and each worn wearable. Empty
                // wearable slots are skipped.
                SendToSelf(Channel.Reliable, ClPacket.SetJob, other.ID, other.job.jobIndex);
                SendToSelf(Channel.Reliable, ClPacket.SetEquipable, other.ID, other.curEquipable.index);
                foreach (ShWearable wearable in other.curWearables)
                {
                    if (wearable)
                    {
                        SendToSelf(Channel.Reliable, ClPacket.SetWearable, other.ID, wearable.index);
                    }
                }
            }
        }

        object[] ownArgs = null;
        // This player's own entry goes last with isPlayer true, which the client treats as the end
        // of loading.
        InitializeParameters(ref ownArgs, true);
        SendToSelf(Channel.Reliable, ClPacket.AddEntity, ownArgs);
    }

    /// <summary>
    /// After the entity data comes the isPlayer flag, true only in the copy for the own client,
    /// then the username.
    /// </summary>
    public override void InitializeParameters(ref object[] initializeArgs, bool isPlayer)
    {
        // Six slots; this class writes only slots 4 and 5 and leaves the lower ones to the base
        // call.
        if (initializeArgs == null) initializeArgs = new object[6];

        base.InitializeParameters(ref initializeArgs, isPlayer);
        initializeArgs[4] = isPlayer;
        // A null username is sent as an empty string, so the packet always carries a string in
        // that slot.
        initializeArgs[5] = player.username ?? string.Empty;
    }

    /// <summary>
    /// After the movable's slots come the stance and the item in hand.
    /// </summary>
    protected override void ActivateParameters()
    {
        // Nine slots. Slots 7 and 8 are filled before the base call, so the array is complete by
        // the time base.ActivateParameters runs.
        if (activateArgs == null) activateArgs = new object[9];

        activateArgs[7] = player.GetStance();
        activateArgs[8] = player.curEquipable.index;
        base.ActivateParameters();
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // Started from OnEnable, so each enable begins a fresh loop with tick back at 0.
        StartCoroutine(ServerLoop());
    }

    /// <summary>
    /// Once a second the job gets its turn and offenses run down; every 30 seconds a real
    /// player's needs grow.
    /// </summary>
    private IEnumerator ServerLoop()
    {
        // One WaitForSeconds is reused for every iteration, so the loop allocates nothing after it
        // starts.
        WaitForSeconds delay = new WaitForSeconds(1f);
        int tick = 0;

        while (true)
        {
            yield return delay;

            player.job.ServerCoroutine();
            UpdateOffenses();

            // Short-circuiting means tick only counts for client players, and it still counts
            // while the player is dead. For example, if the player is dead at tick 30, that round
            // of needs is skipped and the next one comes at tick 60.
            if (!IsServerside() && ++tick % 30 == 0 && !player.IsDead())
            {
                UpdateStats();
            }
        }
    }

    protected void Update()
    {
        // No AI runs before the first state or while the player is dead. preFrame is cleared after
        // the first update it survives.
        if (currentState != null && !player.IsDead())
        {
            currentState.UpdateState();
            preFrame = false;
        }
    }

    public override bool IsServerside()
    {
        return connection == Connection.Serverside;
    }

    /// <summary>
    /// A leaving player closes what it has open, saves, and takes its apartment with it.
    /// </summary>
    public override void Destroy()
    {
        // Client players close the open inventory and leave any vehicle before saving, so the save
        // holds a standing position. The save also comes before RemoveApartment, because
        // SerializeApartment reads the furniture that RemoveApartment destroys.
        if (!IsServerside())
        {
            SvStopInventory();
            SvExitTransport();
            Save();

            if (player.ownedApartment)
            {
                RemoveApartment();
            }

            // Its vehicles go back to the state they had at load.
            foreach (ShTransport transport in player.ownedTransports)
            {
                transport.svTransport.SvSetOwner(null);
            }

            // Loops over a copy, because unsubscribing may change subscribedEntities during the
            // loop.
            foreach (ShEntity entity in subscribedEntities.ToArray())
            {
                entity.svEntity.RemoveSubscribedPlayer(player);
            }

            // Drops this player's pending delivery request from every other player that holds one.
            foreach (ShPlayer other in svManager.players)
            {
                if (other.requests.ContainsKey(player))
                {
                    other.RequestRemove(player);
                }
            }

            svManager.votedPlayers.Remove(player);
            svManager.missionPlayers.Remove(player);
        }

        // Applies to bots and clients alike: the job is released and its headcount drops once.
        if (jobCounted)
        {
            player.job.RemoveJobServer();
            player.job.info.count--;
            jobCounted = false;
        }

        base.Destroy();
    }

    protected void OnApplicationQuit()
    {
        // Client players are saved when the application quits; the save is skipped when svManager
        // is already missing.
        if (svManager && !IsServerside())
        {
            Save();
        }
    }

    #endregion

    #region Sending

    public void SendToSelf(int channel, byte packet, params object[] args)
    {
        // Sends to this player's own connection only.
        SendToPlayer(player, channel, packet, args);
    }

    public override void SendToLocalAndSelf(int channel, byte packet, params object[] args)
    {
        // The local players get the packet first, then this player's own client.
        SendToLocalPlayers(channel, packet, args);
        SendToSelf(channel, packet, args);
    }

    private void Message(string message)
    {
        // Game messages go on the unsequenced channel.
        SendToSelf(Channel.Unsequenced, ClPacket.GameMessage, message);
    }

    /// <summary>
    /// A real player sees what the sectors around its own hold: entering a sector activates the
    /// entities that cover it and deactivates those that covered only the old one.
    /// </summary>
    public override void NewSector(Sector newSector)
    {
        // Snapshot of the old sector's entities, taken before the base call moves the player. Bots
        // and a first sector get an empty set.
        HashSet<ShEntity> oldControlled = (sector != null && !IsServerside()) ? new HashSet<ShEntity>(sector.controlled) : new HashSet<ShEntity>();

        base.NewSector(newSector);

        if (IsServerside())
        {
            return;
        }

        // Remove returns false for entities that were not covered before, and only those are
        // activated. Whatever stays in oldControlled afterwards covered only the old sector.
        foreach (ShEntity entity in sector.controlled)
        {
            if (!oldControlled.Remove(entity))
            {
                entity.svEntity.SendActivateToOther(player);
            }
        }

        foreach (ShEntity entity in oldControlled)
        {
            // Skips entries that were destroyed since the snapshot; Unity's bool test treats them
            // as false.
            if (entity)
            {
                entity.svEntity.SendDeactivateToOther(player);
            }
        }
    }

    /// <summary>
    /// Sectors outside that come into a real player's range get random players and vehicles.
    /// </summary>
    protected override void OnAddedSector(int x, int z)
    {
        base.OnAddedSector(x, z);

        // Bots and indoor players trigger no spawns. A player outside fills each new sector with
        // random walkers and vehicles.
        if (!IsServerside() && player.IsOutside())
        {
            svManager.playerWorldWaypoints.SpawnRandom(x, z, player);
            svManager.vehicleWorldWaypoints.SpawnRandom(x, z, player);
        }
    }

    #endregion

    #region Persistence

    private static void PutInt(List<byte> bytes, int value)
    {
        // BitConverter gives the machine's byte order, and NetworkOrder turns that into the
        // network order the client expects.
        bytes.AddRange(ShManager.NetworkOrder(System.BitConverter.GetBytes(value)));
    }

    /// <summary>
    /// Per item its index then its count, each an int in network order.
    /// </summary>
    private static byte[] SerializeItems(Dictionary<int, ShInventoryItem> items)
    {
        // Eight bytes per item; for example, three stacks give 24 bytes. The same format fills the
        // inventory packets in OpenInventory.
        List<byte> bytes = new List<byte>();
        foreach (ShInventoryItem invItem in items.Values)
        {
            PutInt(bytes, invItem.item.index);
            PutInt(bytes, invItem.count);
        }
        return bytes.ToArray();
    }

    /// <summary>
    /// Each worn wearable's index, an int in network order.
    /// </summary>
    private byte[] SerializeWearables()
    {
        List<byte> bytes = new List<byte>();
        // Empty slots are skipped, so the length is four bytes times the number of wearables
        // actually worn.
        foreach (ShWearable wearable in player.curWearables)
        {
            if (wearable)
            {
                PutInt(bytes, wearable.index);
            }
        }
        return bytes.ToArray();
    }

    /// <summary>
    /// Per offense its crime index (one byte), then its time left, a float in network order.
    /// </summary>
    private static byte[] SerializeOffenses(ShPlayer target)
    {
        List<byte> bytes = new List<byte>();
        foreach (ShOffense offense in target.offenses)
        {
            // Five bytes per offense: one for the crime index and four for the time left.
            bytes.Add(offense.GetCrimeIndex());
            bytes.AddRange(ShManager.NetworkOrder(System.BitConverter.GetBytes(offense.GetTimeLeft())));
        }
        return bytes.ToArray();
    }

    /// <summary>
    /// The apartment's position among svManager.apartments, then per piece of furniture its index,
    /// local position and local rotation.
    /// </summary>
    private byte[] SerializeApartment()
    {
        // BinaryWriter is always little-endian, unlike the network-order helpers above;
        // LoadApartment reads this blob back with a BinaryReader.
        MemoryStream stream = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(stream);
        Transform placeT = player.ownedPlace.transform;

        // The apartment index comes first as four bytes. IndexOf gives -1 if the apartment is not
        // in the list, and LoadApartment skips such a blob.
        writer.Write(svManager.apartments.IndexOf(player.ownedApartment));
        foreach (ShEntity entity in manager.entities)
        {
            // Only furniture parented directly to the owned copy is saved. Each record is 32
            // bytes: the index, three position floats and four rotation floats.
            if (entity is ShFurniture && entity.GetParent() == placeT)
            {
                // Stored relative to the copy, so the furniture can be rebuilt inside whatever
                // copy the next login gets.
                Vector3 position = placeT.InverseTransformPoint(entity.GetPosition());
                Quaternion rotation = Quaternion.Inverse(placeT.rotation) * entity.GetRotation();
                writer.Write(entity.index);
                writer.Write(position.x); writer.Write(position.y); writer.Write(position.z);
                writer.Write(rotation.x); writer.Write(rotation.y); writer.Write(rotation.z); writer.Write(rotation.w);
            }
        }
        // Flush before ToArray, so every written byte is in the stream.
        writer.Flush();
        return stream.ToArray();
    }

    public void Save()
    {
        PlayerData data = new PlayerData();
        data.saveVersion = svManager.saveVersion;
        data.username = player.username;
        data.passhash = passhash;
        data.skinEntityIndex = player.index;
        data.position = player.GetPosition();
        data.rotation = player.GetRotation();
        data.placeIndex = player.GetPlaceIndex();

        // An apartment copy is gone at the next login, so its outside door is kept instead.
        if (!manager.fixedPlaces.Contains(player.GetParent()))
        {
            // The copy's main door leads through svDoor.other to the door outside, whose spawn
            // point and place replace the saved position.
            ShDoor door = player.GetPlace().mainDoor.svDoor.other;
            data.position = door.spawnPoint.position;
            data.rotation = door.spawnPoint.rotation;
            data.placeIndex = door.GetPlaceIndex();
        }

        data.jobIndex = player.job.jobIndex;
        // A prisoner stores the seconds left, never below zero; everyone else stores 0.
        data.jailTimeLeft = player.IsPrisoner() ? Mathf.Max(jailEndTime - Time.time, 0f) : 0f;
        data.myItems = SerializeItems(player.myItems);
        data.wearables = SerializeWearables();
        data.offenses = SerializeOffenses(player);
        data.equipableIndex = player.curEquipable.index;
        data.bankBalance = bankBalance;
        data.health = player.health;
        data.stats = stats;
        data.addictionRate = addictionRate;
        data.ownedApartment = player.ownedApartment;
        // The furniture blob is written only when an apartment is owned; otherwise the field is
        // null.
        data.apartmentEntities = player.ownedApartment ? SerializeApartment() : null;

        string path = svManager.GetSavePath(player.username);
        // CreateDirectory does nothing when the folder already exists, so it is safe to call on
        // every save.
        Directory.CreateDirectory(Path.GetDirectoryName(path));

        // File.Create overwrites any earlier save at this path.
        using (FileStream file = File.Create(path))
        {
            svManager.formatter.Serialize(file, data);
        }
    }

    /// <summary>
    /// Before the player is registered: who it is and where it stands.
    /// </summary>
    public void ApplyPrePlayerData()
    {
        player.username = playerData.username;
        passhash = playerData.passhash;
        transform.SetPositionAndRotation(playerData.position, playerData.rotation);
    }

    /// <summary>
    /// After the player is registered: everything else in the save, told to its client.
    /// </summary>
    public void ApplyPostPlayerData()
    {
        // Place index 0 keeps the outside position already set in ApplyPrePlayerData. An index
        // past the place list is also ignored, leaving the player at that position.
        if (playerData.placeIndex != 0 && playerData.placeIndex < manager.places.Count)
        {
            SvReset(playerData.position, playerData.rotation, playerData.placeIndex);
        }

        // The job's items are not handed out again, because the saved inventory below already
        // holds them.
        SvSetJob(player.jobs[playerData.jobIndex], false, false);

        // The saved item bytes are applied on the server and then sent unchanged to the client.
        player.DeserializeMyItems(playerData.myItems);
        SendToSelf(Channel.Reliable, ClPacket.SerializedItems, playerData.myItems);

        player.DeserializeWearables(playerData.wearables);
        SendToSelf(Channel.Reliable, ClPacket.SerializedWearables, playerData.wearables);
        foreach (ShWearable wearable in player.curWearables)
        {
            if (wearable)
            {
                // Other clients are told each worn wearable one by one; the own client got the
                // whole blob just above.
                SendToAllOthers(Channel.Reliable, ClPacket.SetWearable, player.ID, wearable.index);
            }
        }

        player.DeserializeOffenses(playerData.offenses);
        SendToSelf(Channel.Reliable, ClPacket.SerializedOffenses, playerData.offenses);

        // The saved item in hand is restored only if it is still carried; otherwise the player
        // keeps hands.
        if (player.HasItem(playerData.equipableIndex))
        {
            SvSetEquipable(playerData.equipableIndex);
        }

        bankBalance = playerData.bankBalance;
        addictionRate = playerData.addictionRate;
        // A save with no stats keeps the defaults of 1.
        if (playerData.stats != null)
        {
            stats = playerData.stats;
        }
        SendStats();

        // Zero or less keeps the current health. A higher value is capped at maxStat; for example,
        // a saved 150 with maxStat 100 becomes 100.
        if (playerData.health > 0f)
        {
            player.health = Mathf.Min(playerData.health, player.maxStat);
            SendToLocalAndSelf(Channel.Reliable, ClPacket.UpdateHealth, player.ID, player.health);
        }

        // A prisoner with time left goes back to jail for the rest of the sentence. One with none
        // left becomes a citizen at a spawn point.
        if (player.IsPrisoner())
        {
            if (playerData.jailTimeLeft > 0f)
            {
                SendToJail(playerData.jailTimeLeft);
            }
            else
            {
                SvResetJob(true);
            }
        }

        if (playerData.ownedApartment && playerData.apartmentEntities != null)
        {
            LoadApartment(playerData.apartmentEntities);
        }
    }

    private void LoadApartment(byte[] bytes)
    {
        // The reader runs over the same little-endian format SerializeApartment wrote.
        BinaryReader reader = new BinaryReader(new MemoryStream(bytes));
        int apartmentIndex = reader.ReadInt32();

        // A stored index outside the list drops the whole apartment, furniture included.
        if (apartmentIndex < 0 || apartmentIndex >= svManager.apartments.Count)
        {
            return;
        }

        // player.ownedPlace is read right after SvSetOwner, and the furniture is rebuilt into that
        // copy.
        svManager.apartments.ElementAt(apartmentIndex).svApartment.SvSetOwner(player);
        Place place = player.ownedPlace;

        // Reads 32-byte records until the end of the blob.
        while (reader.BaseStream.Position < bytes.Length)
        {
            int index = reader.ReadInt32();
            Vector3 position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            Quaternion rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            // The reverse of SerializeApartment: local position and rotation are turned back into
            // world space through the copy's transform.
            svManager.AddNewEntity(manager.GetEntity(index).gameObject, place, place.transform.TransformPoint(position), place.transform.rotation * rotation, false);
        }
    }

    /// <summary>
    /// Each WearableType slot gets the option the player chose, or the empty wearable when the
    /// choice is not one of the skin's options.
    /// </summary>
    public void SetInitialWearables()
    {
        // One pass per WearableType slot, as given by the number of empty wearables.
        for (int i = 0; i < manager.nullWearable.Length; i++)
        {
            ShWearable wearable = manager.nullWearable[i];

            // Any missing array, short array or out-of-range choice keeps the slot's empty
            // wearable.
            if (wearableIndices != null && i < wearableIndices.Length && i < player.wearableOptions.Length
                && wearableIndices[i] < player.wearableOptions[i].options.Length)
            {
                wearable = player.wearableOptions[i].options[wearableIndices[i]];
            }

            player.SetWearable(wearable.index);
            // Sent to all players, the own client included.
            SendToAll(Channel.Reliable, ClPacket.SetWearable, player.ID, wearable.index);
        }
    }

    #endregion

    #region Stats

    private void SendStats()
    {
        // The byte index doubles as the stat id in each Stat packet.
        for (byte i = 0; i < stats.Length; i++)
        {
            SendToSelf(Channel.Reliable, ClPacket.Stat, i, stats[i]);
        }
    }

    /// <summary>
    /// Needs fall a little each time, addiction as fast as drugs made it; a low need is told to
    /// the player, and an empty stomach hurts.
    /// </summary>
    private void UpdateStats()
    {
        for (byte i = 0; i < stats.Length; i++)
        {
            // Needs drop 0.01 per tick and addiction drops by addictionRate, all clamped to 0–1.
            // For example, hunger at 0.2 becomes 0.19, and at 30 seconds a tick a full need
            // empties after 100 ticks, or 50 minutes.
            stats[i] = Mathf.Clamp01(stats[i] - (i == StatsIndex.Addiction ? addictionRate : 0.01f));

            // Warns for any need under 0.2. Addiction warns only once some addiction exists, that
            // is, when the rate is above 0.
            if (stats[i] < 0.2f && (i != StatsIndex.Addiction || addictionRate > 0f))
            {
                Message(StatsIndex.Message[i]);
            }
        }

        SendStats();

        // An empty stomach or throat costs 5% of maxStat per tick; with maxStat 100 that is 5
        // health every 30 seconds. Null damage gets no armor reduction, and without an attacker it
        // is no crime.
        if (stats[StatsIndex.Hunger] <= 0f || stats[StatsIndex.Thirst] <= 0f)
        {
            Damage(DamageIndex.Null, player.maxStat * 0.05f, null, null);
        }
    }

    #endregion

    #region AI

    public bool SetState(int index)
    {
        // A driving bot asked to follow waypoints runs the drive state instead.
        if (index == StateIndex.Waypoint && player.IsDriving())
        {
            index = StateIndex.Drive;
        }

        State newState = states[index];

        // If the new state refuses entry, the current state keeps running untouched and the caller
        // gets false.
        if (!newState.EnterTest())
        {
            return false;
        }

        // The old state exits before the new one enters.
        if (currentState != null)
        {
            currentState.ExitState();
        }

        currentState = newState;
        currentState.EnterState();
        return true;
    }

    /// <summary>
    /// Random spawns and drivers go back to their job's routine; the rest hold their post.
    /// </summary>
    public void ResetAI()
    {
        // The target is cleared first, so neither branch keeps acting on an old target.
        targetEntity = null;

        if (randomSpawn || player.curTransport)
        {
            player.job.ResetJobAI();
        }
        else
        {
            SetState(StateIndex.Stop);
        }
    }

    public void SetAIMoveMode(int mode)
    {
        // The mode is also copied onto the vehicle or body the player controls, when there is one.
        AIMoveMode = (byte)mode;

        ShMovable movable = player.ActiveControlled();
        if (movable)
        {
            movable.mode = AIMoveMode;
        }
    }

    public void GetPath(Vector3 destination)
    {
        // The NavMesh mask follows whether the player is driving; the path is written into the
        // shared navPath.
        NavMesh.CalculatePath(player.ActiveMovable().GetPosition(), destination,
            player.IsDriving() ? WaypointIndex.drivableMask : WaypointIndex.walkableMask, navPath);
        // Corner 0 is where the path starts.
        cornerIndex = 1;
    }

    /// <summary>
    /// Outside the world's waypoint groups, inside the place's own, for walking or driving.
    /// </summary>
    private Transform WaypointsT(bool driving)
    {
        // Outside, the world's waypoint groups are used; inside, the current place's own.
        if (player.IsOutside())
        {
            return driving ? svManager.vehicleWorldWaypoints.transform : svManager.playerWorldWaypoints.transform;
        }

        Place place = player.GetPlace();
        return driving ? place.vehicleWaypoints : place.playerWaypoints;
    }

    /// <summary>
    /// Paths to the nearest waypoint node.
    /// </summary>
    public void GetPathToWaypoints()
    {
        Transform waypointsT = WaypointsT(player.IsDriving());
        Vector3 position = player.ActiveMovable().GetPosition();
        WaypointNode closest = null;
        float closestDistance = float.MaxValue;

        // Squared distances avoid square roots and give the same order. At least one node must
        // exist under the group, because the closest node is used right after.
        foreach (WaypointNode node in waypointsT.GetComponentsInChildren<WaypointNode>())
        {
            float distance = (node.transform.position - position).sqrMagnitude;
            if (distance < closestDistance)
            {
                closest = node;
                closestDistance = distance;
            }
        }

        nextWaypoint = closest;
        // With no previous node, any neighbor can come next.
        nextNextWaypoint = NextWaypoint(closest, null);
        GetPath(closest.transform.position);
    }

    public void GetNextWaypoint()
    {
        // Shifts the pair forward, keeping the node just left so the next pick can avoid turning
        // back.
        WaypointNode previous = nextWaypoint;
        nextWaypoint = nextNextWaypoint;
        nextNextWaypoint = NextWaypoint(nextWaypoint, previous);
    }

    /// <summary>
    /// A random neighbor, turning back only at a dead end.
    /// </summary>
    private WaypointNode NextWaypoint(WaypointNode node, WaypointNode previous)
    {
        WaypointNode[] neighbors = node.neighbors;

        // A node with no neighbors sends the bot back to the previous node, or keeps it in place
        // if there is none.
        if (neighbors.Length == 0)
        {
            return previous ? previous : node;
        }

        WaypointNode next = neighbors[Random.Range(0, neighbors.Length)];

        // If the random pick is the previous node, the next neighbor in order is taken instead.
        // With neighbors A, B and C and previous B, picking B gives C; with previous C, picking C
        // gives index (2+1) mod 3, which is A.
        if (next == previous && neighbors.Length > 1)
        {
            next = neighbors[(System.Array.IndexOf(neighbors, next) + 1) % neighbors.Length];
        }

        return next;
    }

    public bool IsOffOrigin()
    {
        // Counts as off origin if the parent changed or the player is more than waypointRange from
        // the original position.
        return player.GetParent() != originalParent || player.Distance(originalPosition) > waypointRange;
    }

    /// <summary>
    /// The target is there, active, in the same place and in sight range; a dead one only counts
    /// for a paramedic.
    /// </summary>
    public bool IsTargetValid()
    {
        // Any missing, disabled, elsewhere or too distant target fails.
        if (!targetEntity || !targetEntity.isActiveAndEnabled || targetEntity.GetParent() != player.GetParent()
            || player.Distance(targetEntity) > manager.visibleRange)
        {
            return false;
        }

        ShDestroyable destroyable = targetEntity as ShDestroyable;
        // Entities that cannot die always pass here. Dead ones pass only for a paramedic, who
        // revives them.
        return !destroyable || !destroyable.IsDead() || player.job is Paramedic;
    }

    /// <summary>
    /// In reach of the item in hand and in sight.
    /// </summary>
    public bool TargetInRange()
    {
        ShHitscan hitscan = player.curEquipable as ShHitscan;
        // For example, a hitscan range of 100 is capped to 30 by pathfindRange, and anything that
        // is not hitscan reaches 3.
        float range = hitscan ? Mathf.Min(hitscan.range, pathfindRange) : waypointRange;

        return IsTargetValid() && player.Distance(targetEntity) < range && player.CanSeeEntity(targetEntity);
    }

    public void LookAt(Vector3 direction)
    {
        // A zero direction is skipped, because Quaternion.LookRotation has no rotation for it.
        if (direction != Vector3.zero)
        {
            LookAt(Quaternion.LookRotation(direction));
        }
    }

    /// <summary>
    /// Turns the view; ShPlayer.Move turns the body after the view's yaw.
    /// </summary>
    public void LookAt(Quaternion rotation)
    {
        player.GetRotationT().rotation = rotation;
    }

    /// <summary>
    /// Walks straight for the next corner or waypoint.
    /// </summary>
    protected override void MoveTo(Vector3 next, Vector3 nextNext)
    {
        // The height difference is dropped, so the bot only turns around the vertical axis.
        Vector3 direction = next - player.GetPosition();
        direction.y = 0f;
        LookAt(direction);
        // Sets the same input on every call and leaves it to ShPlayer to move along the turned
        // view.
        player.input.x = 1f;
        player.input.z = 0f;
    }

    /// <summary>
    /// The weapon carried that deals the most damage and has ammo, else hands.
    /// </summary>
    public int GetBestWeapon()
    {
        // Hands are the baseline. A weapon must deal strictly more damage and have ammo to replace
        // it, so on a tie the first one found stays.
        ShWeapon best = manager.hands;

        foreach (ShInventoryItem invItem in player.myItems.Values)
        {
            ShWeapon weapon = invItem.item as ShWeapon;
            if (weapon && weapon.damage > best.damage && player.HaveAmmo(weapon))
            {
                best = weapon;
            }
        }

        return best.index;
    }

    public void SpawnBot(Vector3 position, Quaternion rotation, Place place, WaypointNode node, ShPlayer spawner, ShTransport transport, ShEntity target)
    {
        this.spawner = spawner;
        player.stance = manager.stances[StanceIndex.Stand];
        // The stance is set before Spawn, so the bot appears standing.
        player.Spawn(position, rotation, place.transform);

        nextWaypoint = node;
        nextNextWaypoint = NextWaypoint(node, null);
        onWaypoints = true;
        // The route is set before any state change. preFrame protects it until the first Update
        // runs.
        preFrame = true;

        if (transport)
        {
            // The bot takes the driver's seat only after it has spawned.
            EnterTransport(transport, Seat.Driver);
        }

        targetEntity = target;
        // Without a target, or if the attack state refuses entry, the bot falls back to its normal
        // routine.
        if (!target || !SetState(StateIndex.Attack))
        {
            ResetAI();
        }
    }

    /// <summary>
    /// The nearest T in pathfinding range and in sight that passes the test.
    /// </summary>
    private T FindTarget<T>(System.Func<T, bool> test) where T : ShEntity
    {
        T found = null;

        // Candidates come from the local entities of type T within pathfindRange.
        foreach (T entity in GetLocalInRange<T>(pathfindRange))
        {
            // Keeps the nearest candidate that passes the test and can be seen.
            if (test(entity) && player.CanSeeEntity(entity) && (!found || player.Distance(entity) < player.Distance(found)))
            {
                found = entity;
            }
        }

        return found;
    }

    private void TryTarget(ShEntity target, int stateIndex)
    {
        // No candidate leaves the current state as it is; a refused state resets the AI.
        if (target)
        {
            targetEntity = target;
            if (!SetState(stateIndex))
            {
                ResetAI();
            }
        }
    }

    public void TryFindCriminal()
    {
        // Police bots go after wanted players who are alive and not yet handcuffed.
        TryTarget(FindTarget<ShPlayer>(p => p.wantedLevel > 0 && !p.IsDead() && !p.IsHandcuffed()), StateIndex.Attack);
    }

    public void TryFindKnockedOut()
    {
        // Paramedics look for anyone lying knocked out.
        TryTarget(FindTarget<ShPlayer>(p => p.GetStance() == StanceIndex.KnockedOut), StateIndex.Revive);
    }

    public void TryFindFire()
    {
        // Firefighters look for live destroyables tagged as fire.
        TryTarget(FindTarget<ShDestroyable>(d => d.CompareTag(manager.fireTag) && !d.IsDead()), StateIndex.Extinguish);
    }

    public void TryFindVictim()
    {
        // Robbers pick capable, non-police players on foot who are not handcuffed.
        TryTarget(FindTarget<ShPlayer>(p => p.IsCapable() && !p.IsPolice() && !p.curTransport && !p.IsHandcuffed()), StateIndex.Rob);
    }

    #endregion

    #region Movement and stance

    public void SvUpdateInput(Vector3 input, byte mode)
    {
        // Input goes to the vehicle when driving, otherwise to the body, and only while the player
        // is capable.
        ShMovable movable = player.ActiveControlled();

        if (movable && player.IsCapable())
        {
            movable.input = input;
            movable.mode = mode;
        }
    }

    public void SvUpdatePlayer(Vector3 position, Quaternion rotation)
    {
        // A position update from the client is ignored while the player rides or is dead.
        if (!player.curTransport && !player.IsDead())
        {
            SvUpdateMovable(position, rotation);
        }
    }

    public void SvUpdateTransport(Vector3 position, Quaternion rotation)
    {
        // Only the driver may move the vehicle.
        if (player.IsDriving())
        {
            player.curTransport.svTransport.SvUpdateMovable(position, rotation);
        }
    }

    public void SvUpdateRotation(Quaternion rotation)
    {
        LookAt(rotation);
    }

    /// <summary>
    /// The jump is a force on the body, which the own client applies where it simulates it.
    /// </summary>
    public void SvJump()
    {
        if (player.IsCapable() && !player.curTransport)
        {
            // A vertical force of jumpVelocity times the body's mass; the Jump packet lets the own
            // client apply it where it simulates the body.
            SvForce(Vector3.up * jumpVelocity * player.positionRB.mass);
            SendToLocalAndSelf(Channel.Reliable, ClPacket.Jump, player.ID);
        }
    }

    /// <summary>
    /// Only the stances a player may pick itself.
    /// </summary>
    public void SvSetStance(byte stance)
    {
        // A stance from the client must exist and be marked setable. Vehicles force their own
        // stance, so none is taken while riding.
        if (stance < manager.stances.Length && manager.stances[stance].setable && player.IsCapable() && !player.curTransport)
        {
            SetStance(stance);
        }
    }

    private void SetStance(byte stance)
    {
        // Stances set by the server itself, such as knocked out or recovering, skip the checks in
        // SvSetStance.
        player.stance = manager.stances[stance];
        SendToLocalAndSelf(Channel.Reliable, ClPacket.Stance, player.ID, stance);
    }

    /// <summary>
    /// Lying knocked down or out, then getting up. A dead player brought back gets half its
    /// health first.
    /// </summary>
    public IEnumerator Recover()
    {
        // For example, with maxStat 100 a revived player comes back at 50 health.
        if (player.IsDead())
        {
            player.health = player.maxStat * 0.5f;
            SendToLocalAndSelf(Channel.Reliable, ClPacket.UpdateHealth, player.ID, player.health);
        }

        // The player lies for 3 seconds, recovers for 2, then stands. Dying during the first wait
        // ends the recovery.
        yield return new WaitForSeconds(3f);

        if (player.IsDead())
        {
            yield break;
        }

        SetStance(StanceIndex.Recovering);

        yield return new WaitForSeconds(2f);

        // A stance changed during the second wait, such as a new knock-down, leaves getting up to
        // whatever changed it.
        if (!player.IsDead() && player.GetStance() == StanceIndex.Recovering)
        {
            SetStance(StanceIndex.Stand);

            if (IsServerside())
            {
                ResetAI();
            }
        }
    }

    /// <summary>
    /// Real players come back at a spawn point, prisoners in jail; the others as SvMovable does.
    /// </summary>
    public override void Respawn()
    {
        // Random spawns and bots use the base respawn. Dead client players come back at a spawn
        // point, or in jail if they are prisoners.
        if (!randomSpawn && !IsServerside() && player.IsDead())
        {
            ShJail jail = manager.jail;
            Transform spawnT = player.IsPrisoner() ? jail.svJail.jailSpawn : manager.GetRandomSpawn();
            // Place 0 is outside, where every random spawn lies.
            byte placeIndex = player.IsPrisoner() ? jail.GetPlaceIndex() : (byte)0;

            SendToLocalAndSelf(Channel.Reliable, ClPacket.Spawn, player.ID, spawnT.position, spawnT.rotation, placeIndex);
            player.Spawn(spawnT.position, spawnT.rotation, manager.places[placeIndex].transform);
        }
        else
        {
            base.Respawn();
        }

        // A respawned player that is active and alive stands up, and a bot restarts its AI.
        if (gameObject.activeSelf && !player.IsDead())
        {
            SetStance(StanceIndex.Stand);

            if (IsServerside())
            {
                ResetAI();
            }
        }
    }

    #endregion

    #region Damage

    /// <summary>
    /// Armor softens weapons; a hit may knock the player down; hurting or killing someone is a
    /// crime unless police hit a wanted player; an AI fights back, or flees as a citizen.
    /// </summary>
    public override void Damage(DamageIndex type, float amount, ShPlayer attacker, Collider collider)
    {
        if (player.IsDead())
        {
            return;
        }

        if (type == DamageIndex.Gun || type == DamageIndex.Melee || type == DamageIndex.Explosion)
        {
            // Armor only softens weapons. For example, armorLevel 30 scales gun damage by 0.7, so
            // 40 becomes 28.
            amount *= 1f - player.armorLevel * 0.01f;
        }

        // A hit on the head hitbox counts double, after armor; the 28 above becomes 56.
        if (collider && player.colliders.Length > HitboxIndex.Head && collider == player.colliders[HitboxIndex.Head])
        {
            amount *= 2f;
        }

        base.Damage(type, amount, attacker, collider);

        // Checked against the victim's wanted level after the damage is applied.
        bool justified = attacker && attacker.IsPolice() && player.wantedLevel > 0;

        // A killed player leaves its menu and vehicle and lies knocked out.
        if (player.IsDead())
        {
            SvStopInventory();
            SvExitTransport();
            SetStance(StanceIndex.KnockedOut);

            // Self-inflicted deaths announce no murder and add no crime.
            if (attacker && attacker != player)
            {
                SendToAll(Channel.Reliable, ClPacket.Murder, attacker.ID, player.ID);

                if (!justified)
                {
                    attacker.svPlayer.SvAddCrime(CrimeIndex.Murder);
                }

                // Gang bookkeeping runs for every kill by someone else, justified or not.
                GangKill(attacker);
            }
            return;
        }

        if (attacker && attacker != player)
        {
            if (!justified)
            {
                attacker.svPlayer.SvAddCrime(type == DamageIndex.Gun ? CrimeIndex.ArmedAssault : CrimeIndex.Assault);
            }

            // A bot reacts only if it is not cuffed and not already targeting this attacker, so
            // repeated hits do not restart the state.
            if (IsServerside() && !player.IsHandcuffed() && targetEntity != attacker)
            {
                targetEntity = attacker;
                // Fleeing runs along the place's waypoints.
                bool flee = player.job.jobIndex == JobIndex.Citizen && WaypointsT(false);
                SetState(flee ? StateIndex.Flee : StateIndex.Attack);
            }
        }

        foreach (DamageType damageType in manager.damageTypes)
        {
            // Each damage type has its own chance to knock down a player whose stance is
            // functional; the first type that matches and succeeds knocks the player down, and the
            // loop stops.
            if (damageType.index == type && player.stance.functional && Random.value < damageType.fallChance)
            {
                SvExitTransport();
                SetStance(StanceIndex.KnockedDown);
                StartCoroutine(Recover());
                break;
            }
        }
    }

    /// <summary>
    /// A gangster killed by a rival on its own gang's territory starts a gang war there; during
    /// a war each side's losses are counted.
    /// </summary>
    private void GangKill(ShPlayer attacker)
    {
        // Only gangster-on-gangster kills outside count.
        if (!attacker.IsGangster() || !player.IsGangster() || !player.IsOutside())
        {
            return;
        }

        sbyte victimGang = player.job.info.gangIndex;
        sbyte attackerGang = attacker.job.info.gangIndex;
        ShTerritory territory = svManager.GetTerritory(player.GetPosition());

        // A kill within one gang, or where no territory covers the spot, changes nothing.
        if (!territory || victimGang == attackerGang)
        {
            return;
        }

        // A negative attackerIndex is the only case that can start a war, and then only if the
        // victim's gang owns the ground.
        if (territory.attackerIndex < 0)
        {
            if (victimGang == territory.ownerIndex)
            {
                territory.svTerritory.StartGangWar(attackerGang);
            }
        }
        else
        {
            // During a war, losses are counted per side. A victim from a third gang counts for
            // neither, but the stats are still sent.
            if (victimGang == territory.ownerIndex)
            {
                territory.svTerritory.defendersKilled++;
            }
            else if (victimGang == territory.attackerIndex)
            {
                territory.svTerritory.attackersKilled++;
            }
            territory.svTerritory.SendTerritoryStats();
        }
    }

    public void SvSuicide()
    {
        // Damage equal to the full health kills the player. With Null damage and no attacker there
        // is no armor and no crime.
        Damage(DamageIndex.Null, player.health, null, null);
    }

    #endregion

    #region Items in hand

    public void SvSetEquipable(int index)
    {
        // No checks here; callers decide whether the item may be held.
        player.SetEquipable(index);
        SendToLocalAndSelf(Channel.Reliable, ClPacket.SetEquipable, player.ID, index);
    }

    /// <summary>
    /// A free player may hold hands, surrender, or an equipable it carries.
    /// </summary>
    public void SvTrySetEquipable(int index)
    {
        // Nothing changes while incapable, cuffed, or already holding that item.
        if (!player.IsCapable() || player.IsHandcuffed() || index == player.curEquipable.index)
        {
            return;
        }

        // Hands and surrender need not be carried. Any other index must be carried and must be an
        // equipable.
        if (index == manager.hands.index || index == manager.surrender.index || (player.HasItem(index) && manager.GetEntity(index) is ShEquipable))
        {
            SvSetEquipable(index);
        }
    }

    /// <summary>
    /// Puts on a carried wearable, or the empty one of a slot; what was worn goes back to the
    /// inventory.
    /// </summary>
    public void SvSetWearable(int index)
    {
        ShWearable wearable = manager.GetEntity(index) as ShWearable;

        if (!wearable || !player.IsCapable())
        {
            return;
        }

        // The wearable's type names the slot it fills.
        int slot = (int)wearable.type;
        ShWearable worn = player.curWearables[slot];
        ShWearable empty = manager.nullWearable[slot];

        // Putting on what is already worn, or a carried wearable the player lacks, does nothing.
        // The empty wearable is always allowed.
        if ((worn && worn.index == index) || (index != empty.index && !player.HasItem(index)))
        {
            return;
        }

        // A real wearable leaves the inventory, and the one taken off goes back unless it was the
        // empty one; the empty wearable never enters the inventory.
        if (index != empty.index)
        {
            player.TransferItem(DeltaInv.RemoveFromMe, index, 1, true);
        }
        if (worn && worn.index != empty.index)
        {
            player.TransferItem(DeltaInv.AddToMe, worn.index, 1, true);
        }

        player.SetWearable(index);
        // Every client, the own one included, learns the new wearable.
        SendToAll(Channel.Reliable, ClPacket.SetWearable, player.ID, index);
    }

    /// <summary>
    /// The shot itself runs here; a real player's hits come as CheckHit.
    /// </summary>
    public void SvFire()
    {
        if (!player.IsCapable() || player.IsHandcuffed())
        {
            return;
        }

        // Only a shot that ShPlayer.Fire accepts is shown to local players.
        if (player.Fire())
        {
            SendToLocalPlayers(Channel.Unreliable, ClPacket.Fire, player.ID);
        }
    }

    /// <summary>
    /// A hit the client saw counts once per burst of a shot (a client sends a shot's hits
    /// together), with the weapon loaded, when the target was within its range and in the aimed
    /// direction where it stood at the client's time.
    /// </summary>
    public void SvCheckHit(Quaternion rotation, int hitID, byte burst, int timestamp)
    {
        ShHitscan hitscan = player.curEquipable as ShHitscan;
        ShEntity target = manager.FindByID(hitID);

        // Hits more than 0.1 seconds after the window opened start a new window with a clear mask.
        // For example, bursts 0 and 1 arriving 0.05 seconds apart set the mask to binary 11, a
        // second hit for burst 1 is dropped, and after 0.1 seconds both count again.
        if (Time.time - hitTime > 0.1f)
        {
            hitTime = Time.time;
            hitBursts = 0;
        }

        // An extinguisher's hits count on fires only, as its HitCheck has it.
        if (!hitscan || !target || target == player || !player.IsCapable() || !player.HaveAmmo(hitscan)
            || burst >= hitscan.burstSize || (hitBursts & (1 << burst)) != 0 || (hitscan is ShExtinguisher && !target.CompareTag(manager.fireTag)))
        {
            return;
        }

        // Marks this burst as used for the rest of the window.
        hitBursts |= 1 << burst;

        Vector3 origin = player.GetOrigin();
        Vector3 targetPosition = target.GetOrigin();
        ShPhysical physical = target as ShPhysical;

        if (physical)
        {
            byte error;
            // The transport estimates in milliseconds how long ago the client sent the shot;
            // multiplying by 0.001 turns that into seconds.
            float delay = NetworkTransport.GetRemoteDelayTimeMS(manager.host, connection, timestamp, out error) * 0.001f;
            Vector3 pastPosition;
            Quaternion pastRotation;
            byte pastStance;

            // When a past state exists, the target point moves by how far the body has moved since
            // then. For example, a body now 1 unit east of where it stood is checked 1 unit west.
            if (physical.svPhysical.GetPastState(Time.time - delay, out pastPosition, out pastRotation, out pastStance))
            {
                targetPosition += pastPosition - physical.GetPosition();
            }
        }

        Vector3 aim = rotation * Vector3.forward;
        Vector3 toTarget = targetPosition - origin;
        // The aim test below allows 2 units past the weapon's range and a cone of atan(2 /
        // distance) plus 5 degrees. At distance 20 that is about 5.7 + 5, or 10.7 degrees.
        float distance = toTarget.magnitude;

        // Allows a body's width around the line of aim.
        if (distance > hitscan.range + 2f || Vector3.Angle(aim, toTarget) > Mathf.Atan2(2f, distance) * Mathf.Rad2Deg + 5f)
        {
            return;
        }

        // The ray only picks the collider struck, such as the head for double damage. A hit that
        // passed the checks still counts with a null collider when the ray finds the target
        // elsewhere.
        Collider hitCollider = null;
        RaycastHit hit;
        if (Physics.Raycast(origin, aim, out hit, hitscan.range, MaskIndex.hitscanMask) && hit.collider.GetComponentInParent<ShEntity>() == target)
        {
            hitCollider = hit.collider;
        }

        hitscan.HitEffect(target, player, hitCollider);
    }

    public void SvReload()
    {
        ShGun gun = player.curEquipable as ShGun;

        // Only a gun that can reload starts reloading, and the local players and the own client
        // are told.
        if (gun && gun.CanReload() && player.IsCapable())
        {
            gun.ReloadStart();
            SendToLocalAndSelf(Channel.Reliable, ClPacket.Reload, player.ID);
        }
    }

    /// <summary>
    /// One consumable from the inventory: health and needs go up, drugs make the player
    /// intoxicated and more addicted.
    /// </summary>
    public void SvConsume(int index)
    {
        ShConsumable consumable = manager.GetEntity(index) as ShConsumable;

        // Only a carried consumable can be used, and only while capable; one unit is used per
        // call.
        if (!consumable || !player.HasItem(index) || !player.IsCapable())
        {
            return;
        }

        player.TransferItem(DeltaInv.RemoveFromMe, index, 1, true);

        if (consumable.healthBoost > 0f)
        {
            Heal(consumable.healthBoost);
        }

        // Boosts add to the matching stats, only as far as both arrays reach, and are clamped to
        // 0–1.
        for (int i = 0; i < stats.Length && i < consumable.statBoost.Length; i++)
        {
            stats[i] = Mathf.Clamp01(stats[i] + consumable.statBoost[i]);
        }

        // Any positive addiction boost marks the item as a drug: it raises addictionRate by 0.01
        // and starts the intoxicated effect.
        if (consumable.statBoost.Length > StatsIndex.Addiction && consumable.statBoost[StatsIndex.Addiction] > 0f)
        {
            addictionRate += 0.01f;
            player.StartEffect(EffectIndex.Intoxicated);
        }

        SendStats();
    }

    /// <summary>
    /// Everything carried goes into a briefcase on the ground.
    /// </summary>
    public void SvDrop()
    {
        // An empty inventory, an incapable player or a rider drops nothing.
        if (player.myItems.Count == 0 || !player.IsCapable() || player.curTransport)
        {
            return;
        }

        SvStopInventory();

        // The briefcase is created at the player's spot and place.
        ShEntity briefcase = svManager.AddNewEntity(manager.GetRandomBriefcase(), player.GetPlace(), player.GetPosition(), player.GetRotation(), false);

        // Loops over a copy, because each removal changes myItems. Every whole stack moves at
        // once.
        foreach (ShInventoryItem invItem in player.myItems.Values.ToArray())
        {
            briefcase.TransferItem(DeltaInv.AddToMe, invItem.item.index, invItem.count, true);
            player.TransferItem(DeltaInv.RemoveFromMe, invItem.item.index, invItem.count, true);
        }

        // Nothing is carried any more, so the hands take over.
        SvSetEquipable(manager.hands.index);
    }

    public void SvCollect(int ID)
    {
        ShItem item = manager.FindByID<ShItem>(ID);

        // One unit of a nearby loose item is picked up. Furniture is excluded, since it is placed
        // and sold through the apartment handlers.
        if (item && Near(item) && !(item is ShFurniture) && player.IsCapable())
        {
            player.TransferItem(DeltaInv.AddToMe, item.index, 1, true);
            item.Destroy();
        }
    }

    public void SvProcess(int ID)
    {
        ShProcessor processor = manager.FindByID<ShProcessor>(ID);

        // The processor itself decides what to make from the player's items.
        if (processor && Near(processor) && player.IsCapable())
        {
            processor.Process(player);
        }
    }

    #endregion

    #region Inventories

    private bool Near(ShEntity entity)
    {
        // Nearby means a real entity in the same place and within placeDistance.
        return entity && entity.GetParent() == player.GetParent() && player.Distance(entity) < manager.placeDistance;
    }

    /// <summary>
    /// A trade needs both the trade packet and a partner still set.
    /// </summary>
    private bool Trading => inventoryPacket == ClPacket.ShowTradeInventory && player.otherEntity;

    private bool CanOpen()
    {
        // Only one inventory can be open at a time; opening another requires the current one to be
        // closed first.
        return !player.otherEntity && player.IsCapable() && !player.IsHandcuffed();
    }

    private void OpenInventory(ShEntity other, byte packet)
    {
        // The viewer is registered and the opening packet remembered before the contents go out,
        // so later transfers can check what is open.
        player.otherEntity = other;
        other.viewers.Add(player);
        inventoryPacket = packet;
        SendToSelf(Channel.Reliable, packet, other.ID, SerializeItems(other.myItems));
    }

    /// <summary>
    /// Closes the open inventory: a trade is called off and its offers go back, a searched player
    /// is let go.
    /// </summary>
    public void SvStopInventory()
    {
        ShEntity other = player.otherEntity;

        if (!other)
        {
            return;
        }

        // Closing a trade ends it for both sides: each side's offers go back to its owner, and
        // both clients get a failed finish.
        if (Trading)
        {
            ShPlayer partner = (ShPlayer)other;
            ReturnTradeItems();
            partner.svPlayer.ReturnTradeItems();
            partner.svPlayer.EndTrade(false);
            EndTrade(false);
            return;
        }

        other.viewers.Remove(player);

        ShPlayer searched = other as ShPlayer;
        // A searched player's search screen closes too.
        if (searched && inventoryPacket == ClPacket.Searching)
        {
            searched.svPlayer.SendToSelf(Channel.Reliable, ClPacket.DestroyMenu);
        }

        player.otherEntity = null;
        inventoryPacket = 0;
    }

    public void SvView(int ID)
    {
        ShEntity entity = manager.FindByID(ID);

        // Only world entities with an inventory can be viewed. Players and safes are excluded,
        // because they are searched instead.
        if (!Near(entity) || !CanOpen() || !entity.isWorldEntity || !entity.hasInventory || entity is ShPlayer || entity is ShSafe)
        {
            return;
        }

        ShVault vault = entity as ShVault;
        ShTransport transport = entity as ShTransport;
        // A vault must be open. A locked transport opens only for its owner.
        if ((vault && vault.vaultState != ShVault.open) || (transport && transport.state == TransportState.Locked && !player.ownedTransports.Contains(transport)))
        {
            Message("Locked");
            return;
        }

        OpenInventory(entity, ClPacket.View);
    }

    /// <summary>
    /// Give to or take from the viewed entity; taking from a vault is larceny, and an emptied
    /// container that goes when empty is removed.
    /// </summary>
    public void SvTransferView(byte deltaType, int itemIndex, int amount)
    {
        ShEntity other = player.otherEntity;

        // Transfers need the view to be open, the entity still near, and a positive amount.
        if (inventoryPacket != ClPacket.View || !Near(other) || amount <= 0)
        {
            return;
        }

        if (deltaType == DeltaInv.MeToOther && player.MyItemCount(itemIndex) >= amount)
        {
            player.TransferItem(deltaType, itemIndex, amount, true);
        }
        else if (deltaType == DeltaInv.OtherToMe && other.MyItemCount(itemIndex) >= amount)
        {
            player.TransferItem(deltaType, itemIndex, amount, true);

            // Taking anything from a vault is grand larceny.
            if (other is ShVault)
            {
                SvAddCrime(CrimeIndex.GrandLarceny);
            }

            // Containers marked destroyEmpty disappear once their last item is taken.
            if (other.svEntity.destroyEmpty && other.myItems.Count == 0)
            {
                other.Destroy();
            }
        }
    }

    /// <summary>
    /// A restrained player can be searched; police searching find the illegal items on them.
    /// </summary>
    public void SvSearch(int ID)
    {
        ShPlayer target = manager.FindByID<ShPlayer>(ID);

        // Only a restrained player can be searched, and never oneself.
        if (!Near(target) || target == player || !CanOpen() || !target.IsRestrained())
        {
            return;
        }

        // The check runs before the inventory opens, so any illegal item found by police counts at
        // once.
        if (player.IsPolice() && target.myItems.Values.Any(invItem => invItem.item.illegal))
        {
            target.svPlayer.SvAddCrime(CrimeIndex.IllegalContraband);
        }

        OpenInventory(target, ClPacket.Searching);
        // The searched player's client shows that it is being searched.
        target.svPlayer.SendToSelf(Channel.Reliable, ClPacket.ShowSearchedInventory);
    }

    /// <summary>
    /// Robbing a safe searches it.
    /// </summary>
    public void SvRob(int ID)
    {
        ShSafe safe = manager.FindByID<ShSafe>(ID);

        if (Near(safe) && CanOpen())
        {
            // A nearby safe opens as a search, so taking from it goes through SvTransferSearch.
            OpenInventory(safe, ClPacket.Searching);
        }
    }

    /// <summary>
    /// Taking from a searched player or a safe; only police taking illegal items commit no
    /// crime.
    /// </summary>
    public void SvTransferSearch(byte deltaType, int itemIndex, int amount)
    {
        ShEntity other = player.otherEntity;

        // Only stealing from the searched inventory is accepted, and only for units that exist.
        if (inventoryPacket != ClPacket.Searching || deltaType != DeltaInv.StealFromOther || !Near(other) || amount <= 0
            || other.MyItemCount(itemIndex) < amount)
        {
            return;
        }

        // The flag is read before the transfer, while the entry is known to exist.
        bool illegal = other.myItems[itemIndex].item.illegal;
        player.TransferItem(deltaType, itemIndex, amount, true);

        // Police taking illegal items commit no crime. Anything else is grand larceny from a safe,
        // or robbery from a player.
        if (!(player.IsPolice() && illegal))
        {
            SvAddCrime(other is ShSafe ? CrimeIndex.GrandLarceny : CrimeIndex.Robbery);
        }
    }

    public void SvShop(int ID)
    {
        ShPlayer merchant = manager.FindByID<ShPlayer>(ID);

        // The seller must be a capable merchant close by.
        if (!Near(merchant) || !CanOpen() || merchant.playerType != PlayerType.Merchant || !merchant.IsCapable())
        {
            return;
        }

        BuyerType buyerType = svManager.buyerTypes[merchant.svPlayer.buyerIndex];
        // A merchant whose buyer type buys something greets the player with its buy message.
        if (buyerType.type != null)
        {
            Message(buyerType.buyMessage);
        }

        OpenInventory(merchant, ClPacket.Shopping);
    }

    /// <summary>
    /// Each unit is priced at the stock it leaves or joins, so prices follow the stock.
    /// </summary>
    private static int ShopPrice(ShItem item, int stock, int amount, bool buy)
    {
        // For example, buying 3 from a stock of 10 adds GetValue(10), GetValue(9) and GetValue(8);
        // selling 3 into a stock of 10 adds GetValue(10), GetValue(11) and GetValue(12).
        int price = 0;
        for (int i = 0; i < amount; i++)
        {
            price += item.GetValue(buy ? stock - i : stock + i, buy);
        }
        return price;
    }

    /// <summary>
    /// Buying takes the merchant's items for money; selling is for the kind of item the merchant
    /// buys.
    /// </summary>
    public void SvTransferShop(byte deltaType, int itemIndex, int amount)
    {
        ShPlayer merchant = player.otherEntity as ShPlayer;
        ShItem item = manager.GetEntity(itemIndex) as ShItem;

        // Money itself can't be bought or sold as an item.
        if (inventoryPacket != ClPacket.Shopping || !Near(merchant) || !item || amount <= 0 || itemIndex == manager.money.index)
        {
            return;
        }

        int stock = merchant.MyItemCount(itemIndex);

        if (deltaType == DeltaInv.OtherToMe)
        {
            // A purchase needs the merchant to hold the whole amount.
            if (stock < amount)
            {
                return;
            }

            int price = ShopPrice(item, stock, amount, true);
            if (player.MyMoneyCount() < price)
            {
                Message("Not enough funds");
                return;
            }

            // The price is taken before the items move; short funds stop the purchase with a
            // message.
            player.TransferMoney(DeltaInv.RemoveFromMe, price, true);
            player.TransferItem(deltaType, itemIndex, amount, true);
        }
        else if (deltaType == DeltaInv.MeToOther)
        {
            BuyerType buyerType = svManager.buyerTypes[merchant.svPlayer.buyerIndex];

            // A merchant that buys nothing, or not this kind of item, refuses with the first buyer
            // type's message.
            if (buyerType.type == null || !buyerType.type.IsInstanceOfType(item))
            {
                Message(svManager.buyerTypes[0].buyMessage);
                return;
            }

            if (player.MyItemCount(itemIndex) < amount)
            {
                return;
            }

            player.TransferItem(deltaType, itemIndex, amount, true);
            // The sale is priced from the stock as read before the transfer, rising with each
            // unit.
            player.TransferMoney(DeltaInv.AddToMe, ShopPrice(item, stock, amount, false), true);
        }
    }

    /// <summary>
    /// What the merchant in the open shop would pay for one of the item.
    /// </summary>
    public void SvGetItemValue(int index)
    {
        ShPlayer merchant = player.otherEntity as ShPlayer;
        ShItem item = manager.GetEntity(index) as ShItem;

        if (inventoryPacket != ClPacket.Shopping || !merchant || !item)
        {
            return;
        }

        System.Type buys = svManager.buyerTypes[merchant.svPlayer.buyerIndex].type;
        if (buys == null || !buys.IsInstanceOfType(item))
        {
            Message(svManager.buyerTypes[0].buyMessage);
            return;
        }

        // The value is for a single unit at the merchant's current stock.
        SendToSelf(Channel.Reliable, ClPacket.UpdateShopValue, index, item.GetValue(merchant.MyItemCount(index), false));
    }

    #endregion

    #region Trade

    /// <summary>
    /// A trade opens when both players have asked each other.
    /// </summary>
    public void SvTradeRequest(int ID)
    {
        ShPlayer other = manager.FindByID<ShPlayer>(ID);

        // Trades are only between real, nearby, free players with nothing open.
        if (!Near(other) || other == player || other.svPlayer.IsServerside() || !CanOpen() || other.otherEntity
            || !other.IsCapable() || other.IsHandcuffed())
        {
            return;
        }

        // The other player already asked this one, so both sides open at once.
        if (other.svPlayer.tradeRequest == player)
        {
            other.svPlayer.OpenTrade(player);
            OpenTrade(other);
        }
        else
        {
            tradeRequest = other;
            // Otherwise the request is stored and both players are told.
            other.svPlayer.Message(player.username + " wants to trade");
            Message("Trade request sent to " + other.username);
        }
    }

    private void OpenTrade(ShPlayer partner)
    {
        // A new trade starts unconfirmed and unfinalized on this side.
        tradeRequest = null;
        finalized = false;
        player.lockedTrade = false;
        player.otherEntity = partner;
        inventoryPacket = ClPacket.ShowTradeInventory;
        SendToSelf(Channel.Reliable, ClPacket.ShowTradeInventory, partner.ID);
    }

    private void ReturnTradeItems()
    {
        // Loops over a copy, because each transfer back changes tradeItems.
        foreach (ShInventoryItem invItem in player.tradeItems.Values.ToArray())
        {
            player.TransferItem(DeltaInv.TradeToMe, invItem.item.index, invItem.count, true);
        }
    }

    private void EndTrade(bool success)
    {
        // Both success and failure leave the player with nothing open and the trade flags reset.
        inventoryPacket = 0;
        finalized = false;
        player.lockedTrade = false;
        player.otherEntity = null;
        SendToSelf(Channel.Reliable, ClPacket.FinishTrade, success);
    }

    /// <summary>
    /// Only an unconfirmed offer changes.
    /// </summary>
    public void SvTransferTrade(byte deltaType, int itemIndex, int amount)
    {
        // A confirmed offer is locked until the trade ends.
        if (!Trading || player.lockedTrade || amount <= 0)
        {
            return;
        }

        // Only units actually held can be moved, either into the offer or back out of it.
        if ((deltaType == DeltaInv.MeToTrade && player.MyItemCount(itemIndex) >= amount)
            || (deltaType == DeltaInv.TradeToMe && player.ItemCount(player.tradeItems, itemIndex) >= amount))
        {
            player.TransferItem(deltaType, itemIndex, amount, true);
        }
    }

    public void SvConfirmTrade()
    {
        if (Trading && !player.lockedTrade)
        {
            // Locks this side's offer and tells the partner that it confirmed.
            player.lockedTrade = true;
            ((ShPlayer)player.otherEntity).svPlayer.SendToSelf(Channel.Reliable, ClPacket.OtherConfirmed);
        }
    }

    /// <summary>
    /// Once both confirmed, each finalizes; the second finalize swaps the offers.
    /// </summary>
    public void SvFinalizeTrade()
    {
        if (!Trading)
        {
            return;
        }

        ShPlayer partner = (ShPlayer)player.otherEntity;

        // Finalizing needs both sides to have confirmed, and counts only once per side.
        if (finalized || !player.lockedTrade || !partner.lockedTrade)
        {
            return;
        }

        finalized = true;
        SendToSelf(Channel.Reliable, ClPacket.SelfFinalized);
        partner.svPlayer.SendToSelf(Channel.Reliable, ClPacket.OtherFinalized);

        // The partner finalized first, so this call completes the trade: each side's offer goes to
        // the other and both clients get a successful finish.
        if (partner.svPlayer.finalized)
        {
            GiveTradeItems(partner);
            partner.svPlayer.GiveTradeItems(player);
            partner.svPlayer.EndTrade(true);
            EndTrade(true);
        }
    }

    private void GiveTradeItems(ShPlayer partner)
    {
        // Every offered stack goes to the partner, and the offer list is emptied afterwards.
        foreach (ShInventoryItem invItem in player.tradeItems.Values)
        {
            partner.TransferItem(DeltaInv.AddToMe, invItem.item.index, invItem.count, true);
        }
        player.tradeItems.Clear();
    }

    #endregion

    #region Bank

    public void SvAccessATM(int ID)
    {
        ShATM atm = manager.FindByID<ShATM>(ID);

        if (Near(atm) && player.IsCapable())
        {
            // A wanted player can't open the account.
            if (player.wantedLevel > 0)
            {
                Message("Criminal Activity: Account Locked");
                return;
            }

            bankATM = atm;
            SendToSelf(Channel.Reliable, ClPacket.ShowATMMenu, bankBalance);
        }
    }

    private bool AtATM()
    {
        // Each transaction needs the ATM to still be near and the player not wanted. With no ATM
        // opened, Near fails.
        return Near(bankATM) && player.wantedLevel == 0;
    }

    public void SvDeposit(int amount)
    {
        // A deposit needs a positive amount the player carries.
        if (AtATM() && amount > 0 && player.MyMoneyCount() >= amount)
        {
            player.TransferMoney(DeltaInv.RemoveFromMe, amount, true);
            bankBalance += amount;
            SendToSelf(Channel.Reliable, ClPacket.UpdateBalance, bankBalance);
        }
    }

    public void SvWithdraw(int amount)
    {
        // A withdrawal needs a positive amount the account holds.
        if (AtATM() && amount > 0 && bankBalance >= amount)
        {
            bankBalance -= amount;
            player.TransferMoney(DeltaInv.AddToMe, amount, true);
            SendToSelf(Channel.Reliable, ClPacket.UpdateBalance, bankBalance);
        }
    }

    #endregion

    #region Jobs

    /// <summary>
    /// Leaves the old job, taking its items back when asked, and takes the new one with its items
    /// when asked; everyone is told.
    /// </summary>
    public void SvSetJob(Job newJob, bool giveItems, bool takeItems)
    {
        Job oldJob = player.job;

        // The very first job a player gets has nothing to release.
        if (jobCounted)
        {
            oldJob.RemoveJobServer();
            oldJob.info.count--;

            if (takeItems)
            {
                // Takes back at most what the job gave and the player still has. For example, if
                // the job gave 2 pistols and the player now carries 1, only 1 is removed.
                foreach (ShInventoryItem invItem in oldJob.info.items)
                {
                    int index = invItem.item.index;
                    int count = Mathf.Min(invItem.count, player.MyItemCount(index));
                    if (count > 0)
                    {
                        player.TransferItem(DeltaInv.RemoveFromMe, index, count, true);

                        // An item in hand that is gone leaves the hands empty.
                        if (player.curEquipable.index == index && !player.HasItem(index))
                        {
                            SvSetEquipable(manager.hands.index);
                        }
                    }
                }
            }
        }

        // The new job is counted before SetJobServer runs.
        player.job = newJob;
        newJob.info.count++;
        jobCounted = true;
        newJob.SetJobServer();

        // A new job's items are added on top of whatever the player already carries.
        if (giveItems)
        {
            foreach (ShInventoryItem invItem in newJob.info.items)
            {
                player.TransferItem(DeltaInv.AddToMe, invItem.item.index, invItem.count, true);
            }

            if (newJob.info.updateDefaults)
            {
                UpdateDefaultItems();
            }
        }

        // All clients learn the new job.
        SendToAll(Channel.Reliable, ClPacket.SetJob, player.ID, newJob.jobIndex);
    }

    /// <summary>
    /// Back to citizen; a released prisoner's timer stops, and with relocate the player goes to a
    /// spawn point.
    /// </summary>
    public void SvResetJob(bool relocate)
    {
        // The client timer stops here, because IsPrisoner is only true before the job changes.
        if (player.IsPrisoner())
        {
            SendToSelf(Channel.Reliable, ClPacket.StopTimer);
        }

        // Becoming a citizen gives the citizen items and takes back the old job's items.
        SvSetJob(player.jobs[JobIndex.Citizen], true, true);

        if (relocate)
        {
            // Relocating sends the player to a random outdoor spawn in place 0.
            Transform spawnT = manager.GetRandomSpawn();
            SvReset(spawnT.position, spawnT.rotation, 0);
        }
    }

    /// <summary>
    /// A boss hires into its own job while it has places; police take no wanted player.
    /// </summary>
    public void SvGetJob(int ID)
    {
        ShPlayer boss = manager.FindByID<ShPlayer>(ID);

        // A boss only hires into a job other than the player's own, and never hires prisoners or
        // incapable players.
        if (!Near(boss) || boss.playerType != PlayerType.Boss || boss.job.jobIndex == player.job.jobIndex || player.IsPrisoner() || !player.IsCapable())
        {
            return;
        }

        JobInfo info = boss.job.info;

        // A maxCount of 0 means the job has no limit.
        if (info.maxCount > 0 && info.count >= info.maxCount)
        {
            Message("No positions available");
        }
        else if (boss.IsPolice() && player.wantedLevel > 0)
        {
            Message("Criminal record: application denied");
        }
        else
        {
            SvSetJob(player.jobs[boss.job.jobIndex], true, true);
        }
    }

    /// <summary>
    /// The own player quits; a prisoner can't.
    /// </summary>
    public void SvQuitJob(int ID)
    {
        // The ID must be the player's own, and citizens have nothing to quit.
        if (ID == player.ID && !player.IsPrisoner() && player.job.jobIndex != JobIndex.Citizen)
        {
            SvSetJob(player.jobs[JobIndex.Citizen], true, true);
        }
    }

    #endregion

    #region Crimes and police

    /// <summary>
    /// The same crime again within its repeat delay is not counted twice.
    /// </summary>
    public void SvAddCrime(byte crimeIndex)
    {
        foreach (ShOffense offense in player.offenses)
        {
            CrimeType crime = offense.GetCrime();
            // The time already passed is timeLimit minus the time left. For example, with
            // timeLimit 300, repeatDelay 10 and 295 seconds left, 5 seconds have passed, so the
            // repeat is ignored.
            if (crime.index == crimeIndex && crime.timeLimit - offense.GetTimeLeft() < crime.repeatDelay)
            {
                return;
            }
        }

        player.AddCrime(crimeIndex);
        SendToSelf(Channel.Reliable, ClPacket.AddCrime, crimeIndex);
    }

    /// <summary>
    /// Offenses run down by the second; the expired ones drop out, and the player is told what
    /// remains.
    /// </summary>
    private void UpdateOffenses()
    {
        bool expired = false;

        foreach (ShOffense offense in player.offenses)
        {
            // Each offense loses one second per ServerLoop tick.
            offense.ChangeTimeLeft(-1f);
            expired |= offense.GetTimeLeft() <= 0f;
        }

        if (expired)
        {
            // Only expired offenses are removed, and only on ticks where one expired.
            player.offenses.RemoveAll(offense => offense.GetTimeLeft() <= 0f);
            // Reading the rest back recounts the wanted level.
            byte[] bytes = SerializeOffenses(player);
            player.DeserializeOffenses(bytes);
            SendToSelf(Channel.Reliable, ClPacket.SerializedOffenses, bytes);
        }
    }

    private void ClearCrimes()
    {
        // Clears the crimes on the player, then tells the local players and the own client.
        player.ClearCrimes();
        SendToLocalAndSelf(Channel.Reliable, ClPacket.ClearCrimes, player.ID);
    }

    private float JailTime()
    {
        // Total jail time is the sum over every offense; the same crime listed twice counts twice.
        return player.offenses.Sum(offense => offense.GetCrime().jailtime);
    }

    private int FineTotal()
    {
        return player.offenses.Sum(offense => offense.GetCrime().fine);
    }

    /// <summary>
    /// Anyone may see their own crimes; police see those of a player near them.
    /// </summary>
    public void SvShowCrimes(int ID)
    {
        ShPlayer target = manager.FindByID<ShPlayer>(ID);

        // Players can see their own crimes, and police those of any nearby player.
        if (target && (target == player || (player.IsPolice() && Near(target))))
        {
            SendToSelf(Channel.Reliable, ClPacket.ShowCrimes, target.ID, SerializeOffenses(target));
        }
    }

    /// <summary>
    /// The fines go from the offender to the officer and the offenses are cleared.
    /// </summary>
    public void SvTicket(int ID)
    {
        ShPlayer target = manager.FindByID<ShPlayer>(ID);

        // A ticket needs an officer, another nearby player, and at least one offense.
        if (!Near(target) || target == player || !player.IsPolice() || target.offenses.Count == 0)
        {
            return;
        }

        int fine = target.svPlayer.FineTotal();

        // A fine is paid in full or not at all.
        if (target.MyMoneyCount() < fine)
        {
            Message(target.username + " can't pay $" + fine);
            return;
        }

        target.TransferMoney(DeltaInv.RemoveFromMe, fine, true);
        player.TransferMoney(DeltaInv.AddToMe, fine, true);
        target.svPlayer.ClearCrimes();
        target.svPlayer.Message("Paid a $" + fine + " ticket");
    }

    /// <summary>
    /// Handcuffed; an AI waits it out.
    /// </summary>
    public void Arrest()
    {
        SvStopInventory();
        // Holding the arrested equipable is what handcuffs the player.
        SvSetEquipable(manager.arrested.index);

        if (IsServerside())
        {
            SetState(StateIndex.Arrested);
        }
    }

    /// <summary>
    /// A player who surrendered is restrained.
    /// </summary>
    public void SvRestrain(int ID)
    {
        ShPlayer target = manager.FindByID<ShPlayer>(ID);

        // Only a target holding surrender can be restrained.
        if (Near(target) && target != player && player.IsCapable() && !player.IsHandcuffed() && target.curEquipable.index == manager.surrender.index)
        {
            target.svPlayer.SvStopInventory();
            target.svPlayer.SvSetEquipable(manager.restrained.index);

            // Restraining by anyone but police is intimidation.
            if (!player.IsPolice())
            {
                SvAddCrime(CrimeIndex.Intimidation);
            }
        }
    }

    public void SvUnrestrain(int ID)
    {
        ShPlayer target = manager.FindByID<ShPlayer>(ID);

        if (Near(target) && player.IsCapable() && !player.IsHandcuffed() && target.IsRestrained())
        {
            target.svPlayer.SvSetEquipable(manager.hands.index);

            // A freed bot returns to its routine.
            if (target.svPlayer.IsServerside())
            {
                target.svPlayer.ResetAI();
            }
        }
    }

    /// <summary>
    /// Out of the cuffs; freeing someone is obstruction unless police do it.
    /// </summary>
    public void SvFree(int ID)
    {
        ShPlayer target = manager.FindByID<ShPlayer>(ID);

        // Freeing needs someone else, currently handcuffed, and a free rescuer.
        if (!Near(target) || target == player || !player.IsCapable() || player.IsHandcuffed() || !target.IsHandcuffed())
        {
            return;
        }

        target.svPlayer.SvSetEquipable(manager.hands.index);

        if (target.svPlayer.IsServerside())
        {
            target.svPlayer.ResetAI();
        }

        if (!player.IsPolice())
        {
            // Freeing by anyone but police is obstruction.
            SvAddCrime(CrimeIndex.Obstruction);
        }
    }

    public void SvDrugTest(int ID)
    {
        ShPlayer target = manager.FindByID<ShPlayer>(ID);

        if (!Near(target) || !player.IsPolice() || !target.IsHandcuffed())
        {
            return;
        }

        // An active intoxicated effect adds an intoxication crime to the target.
        if (target.effects[EffectIndex.Intoxicated].active)
        {
            target.svPlayer.SvAddCrime(CrimeIndex.Intoxication);
            Message(target.username + " tested positive");
        }
        else
        {
            Message(target.username + " tested negative");
        }
    }

    /// <summary>
    /// Police near the jail put a handcuffed offender in it and collect the fines.
    /// </summary>
    public void SvPlaceInJail(int ID)
    {
        ShPlayer target = manager.FindByID<ShPlayer>(ID);
        ShJail jail = manager.jail;

        // The officer must be near both the cuffed target and the jail.
        if (!Near(target) || !player.IsPolice() || !target.IsHandcuffed() || !jail || player.Distance(jail) > manager.jailDistance)
        {
            return;
        }

        float time = target.svPlayer.JailTime();

        // A player with no crimes has no jail time, so they stay out.
        if (time <= 0f)
        {
            Message(target.username + " has no crimes");
            return;
        }

        // The officer is paid the sum of the target's fines, worked out before SendToJail clears
        // them.
        player.TransferMoney(DeltaInv.AddToMe, target.svPlayer.FineTotal(), true);
        target.svPlayer.SendToJail(time);
    }

    public void DelayPlaceInJailCaller(ShPlayer police)
    {
        // Runs the delay on this player's component.
        StartCoroutine(DelayPlaceInJail(police));
    }

    /// <summary>
    /// An AI officer takes a few seconds to book the arrest; with no crimes the player goes free.
    /// </summary>
    private IEnumerator DelayPlaceInJail(ShPlayer police)
    {
        yield return new WaitForSeconds(3f);

        // The booking is dropped if the officer is gone or dead, or the player died or is no
        // longer cuffed.
        if (!police || police.IsDead() || player.IsDead() || !player.IsHandcuffed())
        {
            yield break;
        }

        float time = JailTime();

        if (time > 0f)
        {
            SendToJail(time);
        }
        else
        {
            // With no crimes, the cuffs come off and a bot resumes.
            SvSetEquipable(manager.hands.index);
            if (IsServerside())
            {
                ResetAI();
            }
        }
    }

    /// <summary>
    /// Into jail as a prisoner for the time given; the crimes are paid for.
    /// </summary>
    private void SendToJail(float time)
    {
        ShJail jail = manager.jail;

        SvStopInventory();
        SvExitTransport();

        // A player who is already a prisoner keeps the job, and their time is simply reset.
        if (!player.IsPrisoner())
        {
            SvSetJob(player.jobs[JobIndex.Prisoner], true, true);
        }

        // Crimes are cleared after the caller has worked out the jail time.
        ClearCrimes();
        SvSetEquipable(manager.hands.index);

        Transform spawnT = jail.svJail.jailSpawn;
        SvReset(spawnT.position, spawnT.rotation, jail.GetPlaceIndex());

        // The new end time replaces any earlier one.
        jailEndTime = Time.time + time;
        SendToSelf(Channel.Reliable, ClPacket.Jail, time);
        StartCoroutine(JailTimer());
    }

    private IEnumerator JailTimer()
    {
        WaitForSeconds delay = new WaitForSeconds(1f);

        // The timer also ends early once the player is no longer a prisoner.
        while (player.IsPrisoner() && Time.time < jailEndTime)
        {
            yield return delay;
        }

        // Release happens only if the player is still a prisoner when time runs out.
        if (player.IsPrisoner())
        {
            SvResetJob(true);
        }
    }

    /// <summary>
    /// With a gun in hand, another player is told to put its hands up; an AI surrenders, or
    /// fights back if it is police. Demanding it is intimidation unless police do it.
    /// </summary>
    public void SvHandsUp(int ID)
    {
        ShPlayer target = manager.FindByID<ShPlayer>(ID);

        // Bots may demand hands up without a gun; client players need one in hand.
        if (!Near(target) || target == player || target.IsDead() || !player.IsCapable() || player.IsHandcuffed()
            || (!IsServerside() && !(player.curEquipable is ShGun)))
        {
            return;
        }

        if (!player.IsPolice())
        {
            SvAddCrime(CrimeIndex.Intimidation);
        }

        // A client target is only told; the server decides nothing for it.
        if (!target.svPlayer.IsServerside())
        {
            target.svPlayer.SendToSelf(Channel.Reliable, ClPacket.HandsUp);
        }
        else if (target.IsPolice())
        {
            // A police bot fights back against the one demanding it.
            target.svPlayer.targetEntity = player;
            target.svPlayer.SetState(StateIndex.Attack);
        }
        else if (!target.IsHandcuffed())
        {
            // Any other free bot freezes.
            target.svPlayer.SetState(StateIndex.Freeze);
        }
    }

    #endregion

    #region Transports

    private void EnterTransport(ShTransport transport, byte seat)
    {
        SvStopInventory();
        // Leaving any current seat first makes switching transports clean.
        SvExitTransport();

        transport.riders[seat] = player;
        player.curTransport = transport;
        // Riders sit; a driver is also remembered as the transport's recent driver.
        player.stance = manager.stances[StanceIndex.Sit];

        if (seat == Seat.Driver)
        {
            transport.svTransport.recentDriver = player;
        }

        SendToLocalAndSelf(Channel.Reliable, ClPacket.EnterTransport, player.ID, transport.ID, seat);
    }

    /// <summary>
    /// Out of the seat to the transport's exit; a driver leaves the transport without input.
    /// </summary>
    public void SvExitTransport()
    {
        ShTransport transport = player.curTransport;

        if (!transport)
        {
            return;
        }

        // IndexOf gives -1 when the player holds no seat, and then no seat is cleared.
        int seat = System.Array.IndexOf(transport.riders, player);
        if (seat >= 0)
        {
            transport.riders[seat] = null;
        }
        // A leaving driver stops the transport's inputs.
        if (seat == Seat.Driver)
        {
            transport.StopInputs();
        }

        player.curTransport = null;
        player.stance = manager.stances[StanceIndex.Stand];
        // The rider is placed at the transport's exit.
        player.SetTransform(transport.exitTransform.position, transport.exitTransform.rotation);

        SendToLocalAndSelf(Channel.Reliable, ClPacket.ExitTransport, player.ID);
        // UpdateHard snaps clients to the exit position.
        SendToLocalAndSelf(Channel.Reliable, ClPacket.UpdateHard, player.ID, player.GetPosition(), player.GetRotation());
    }

    private bool MayUse(ShTransport transport)
    {
        // A transport may be used if it is unlocked or owned by this player.
        return transport.state == TransportState.Unlocked || player.ownedTransports.Contains(transport);
    }

    /// <summary>
    /// Drunk or unlicensed driving is a crime.
    /// </summary>
    public void SvDrive(int ID)
    {
        ShTransport transport = manager.FindByID<ShTransport>(ID);

        // Driving needs a nearby, live, driverless transport the player may use, and a free player
        // on foot.
        if (!Near(transport) || transport.IsDead() || transport.ActiveController() || !MayUse(transport)
            || !player.IsCapable() || player.IsHandcuffed() || player.curTransport)
        {
            return;
        }

        EnterTransport(transport, Seat.Driver);

        // Crimes are checked after getting in: intoxication is DUI, and a transport that needs a
        // license the player lacks is driving without a license.
        if (player.effects[EffectIndex.Intoxicated].active)
        {
            SvAddCrime(CrimeIndex.DUI);
        }

        ShItem license = transport.svTransport.license;
        if (license && !player.HasItem(license.index))
        {
            SvAddCrime(CrimeIndex.NoLicense);
        }
    }

    /// <summary>
    /// A free seat behind the driver; without checkAccess (an embarked prisoner) the lock and the
    /// rider's cuffs don't matter.
    /// </summary>
    public void SvPassenger(int ID, bool checkAccess)
    {
        ShTransport transport = manager.FindByID<ShTransport>(ID);

        if (!transport || transport.IsDead() || player.curTransport)
        {
            return;
        }

        // Without checkAccess, only the transport's state and the rider's seat are checked.
        if (checkAccess && (!Near(transport) || !MayUse(transport) || !player.IsCapable() || player.IsRestrained()))
        {
            return;
        }

        byte seat;
        // EmptyPassenger picks the free seat; when there is none, nothing happens.
        if (transport.EmptyPassenger(out seat))
        {
            EnterTransport(transport, seat);
        }
    }

    /// <summary>
    /// Picking a locked transport's lock uses up a lockpick and steals it.
    /// </summary>
    public void SvStealTransport(int ID)
    {
        ShTransport transport = manager.FindByID<ShTransport>(ID);

        // Stealing needs a locked transport the player doesn't own, no driver, a lockpick, and a
        // free player.
        if (!Near(transport) || transport.state == TransportState.Unlocked || player.ownedTransports.Contains(transport)
            || transport.ActiveController() || !player.HasItem(manager.lockpick.index) || !player.IsCapable() || player.IsHandcuffed())
        {
            return;
        }

        player.TransferItem(DeltaInv.RemoveFromMe, manager.lockpick.index, 1, true);
        SvAddCrime(CrimeIndex.GrandTheftAuto);

        // The stolen transport stays unlocked, so SvDrive's access check passes.
        transport.state = TransportState.Unlocked;
        transport.svTransport.SendToLocalPlayers(Channel.Reliable, ClPacket.TransportState, transport.ID, transport.state);
        // SvDrive runs its checks again and adds any DUI or license crimes.
        SvDrive(ID);
    }

    /// <summary>
    /// Owners lock and unlock.
    /// </summary>
    public void SvSetTransport(int ID, byte state)
    {
        ShTransport transport = manager.FindByID<ShTransport>(ID);

        // Owners may only switch between unlocked and locked, and only when near the transport or
        // inside it.
        if (transport && player.ownedTransports.Contains(transport) && (state == TransportState.Unlocked || state == TransportState.Locked)
            && (Near(transport) || player.curTransport == transport))
        {
            transport.state = state;
            transport.svTransport.SendToLocalPlayers(Channel.Reliable, ClPacket.TransportState, transport.ID, state);
        }
    }

    public void SvRepair(int ID)
    {
        ShTransport transport = manager.FindByID<ShTransport>(ID);

        // A toolkit is used up to restore a wrecked transport.
        if (Near(transport) && transport.IsDead() && player.HasItem(manager.toolkit.index) && player.IsCapable())
        {
            player.TransferItem(DeltaInv.RemoveFromMe, manager.toolkit.index, 1, true);
            transport.RestoreStats();
            transport.svTransport.SendToLocalPlayers(Channel.Reliable, ClPacket.Repair, transport.ID);
        }
    }

    /// <summary>
    /// Only the driver of an emergency vehicle; the siren clears the road ahead.
    /// </summary>
    public void SvSetSiren(bool setting)
    {
        ShEmergencyVehicle vehicle = player.curTransport as ShEmergencyVehicle;

        // Nothing happens if the player is not driving an emergency vehicle or the siren is
        // already set that way.
        if (!vehicle || !player.IsDriving() || vehicle.siren == setting)
        {
            return;
        }

        vehicle.siren = setting;
        vehicle.svEmergencyVehicle.SendToLocalPlayers(Channel.Reliable, ClPacket.SetSiren, vehicle.ID, setting);

        if (setting)
        {
            // The path clearing runs as a coroutine on the vehicle's own component.
            vehicle.svEmergencyVehicle.StartCoroutine(vehicle.svEmergencyVehicle.ClearPath());
        }
    }

    /// <summary>
    /// A restrained player is put in the transport its captor rides.
    /// </summary>
    public void SvEmbark(int playerID, int transportID)
    {
        ShPlayer target = manager.FindByID<ShPlayer>(playerID);
        ShTransport transport = manager.FindByID<ShTransport>(transportID);

        // The captor must ride that transport, and the prisoner must be restrained and on foot.
        if (Near(target) && transport && player.curTransport == transport && target.IsRestrained() && !target.curTransport)
        {
            // checkAccess false skips the lock and restraint checks for the embarked prisoner.
            target.svPlayer.SvPassenger(transportID, false);
        }
    }

    public void SvDisembark(int ID)
    {
        ShPlayer target = manager.FindByID<ShPlayer>(ID);

        // Anyone capable and near may pull a restrained rider out.
        if (Near(target) && target.IsRestrained() && target.curTransport && player.IsCapable())
        {
            target.svPlayer.SvExitTransport();
        }
    }

    #endregion

    #region Buying and places

    public void SvGetEntityValue(int ID)
    {
        ShEntity entity = manager.FindByID(ID);

        // Only nearby entities report their value.
        if (Near(entity))
        {
            Message("Value: $" + entity.value);
        }
    }

    /// <summary>
    /// Transports for sale and apartments can be bought.
    /// </summary>
    public void SvBuyEntity(int ID)
    {
        ShEntity entity = manager.FindByID(ID);
        ShTransport transport = entity as ShTransport;

        // Only transports for sale and apartments can be bought.
        if (!Near(entity) || !player.IsCapable() || !((transport && transport.state == TransportState.ForSale) || entity is ShApartment))
        {
            return;
        }

        // BuyEntity decides whether the sale goes through; only then does the buyer become owner.
        if (entity.svEntity.BuyEntity(player))
        {
            entity.svEntity.SvSetOwner(player);
        }
    }

    /// <summary>
    /// Furniture is bought inside the own apartment, under its limit, and put in hand to place.
    /// </summary>
    public void SvBuyFurniture(int index)
    {
        ShFurniture furniture = manager.GetEntity(index) as ShFurniture;

        // Furniture can only be bought inside an apartment that holds fewer pieces than
        // apartmentLimit.
        if (!furniture || !player.InApartment() || manager.ApartmentCount(player.GetParent()) >= manager.apartmentLimit)
        {
            return;
        }

        if (player.MyMoneyCount() < furniture.value)
        {
            Message("Not enough funds");
            return;
        }

        // The buyer pays the furniture's value and gets one unit in hand, ready to place.
        player.TransferMoney(DeltaInv.RemoveFromMe, furniture.value, true);
        player.TransferItem(DeltaInv.AddToMe, index, 1, true);
        SvSetEquipable(index);
    }

    private ShFurniture OwnFurniture(int ID)
    {
        ShFurniture furniture = manager.FindByID<ShFurniture>(ID);
        // Furniture counts as the player's own only if the player is inside an apartment and the
        // furniture shares the player's parent.
        return furniture && player.InApartment() && furniture.GetParent() == player.GetParent() ? furniture : null;
    }

    /// <summary>
    /// Selling placed furniture gives its value back.
    /// </summary>
    public void SvRemoveEntity(int ID)
    {
        ShFurniture furniture = OwnFurniture(ID);

        if (furniture)
        {
            // The full value comes back when furniture is sold.
            player.TransferMoney(DeltaInv.AddToMe, furniture.value, true);
            furniture.Destroy();
        }
    }

    /// <summary>
    /// Placed furniture goes back in hand to be placed again.
    /// </summary>
    public void SvRepositionEntity(int ID)
    {
        ShFurniture furniture = OwnFurniture(ID);

        if (furniture)
        {
            // The index is read before Destroy removes the furniture.
            int index = furniture.index;
            furniture.Destroy();
            player.TransferItem(DeltaInv.AddToMe, index, 1, true);
            SvSetEquipable(index);
        }
    }

    /// <summary>
    /// Through an entrance on foot: an apartment's owner (or a guest) goes to the owner's copy,
    /// anyone else previews the original; a door with a key needs the key.
    /// </summary>
    public void SvEnterPlace(int ID, ShPlayer owner)
    {
        ShEntrance entrance = manager.FindByID<ShEntrance>(ID);

        // Entering needs a nearby entrance, a capable player on foot, and the player outside.
        if (!Near(entrance) || player.curTransport || !player.IsOutside() || !player.IsCapable())
        {
            return;
        }

        Place place = entrance.svEntrance.place;
        ShItem key = entrance.svDoor.key;

        // The owner argument decides whose copy an apartment leads to; anyone else goes to the
        // original place.
        if (entrance is ShApartment && owner.ownedApartment == entrance)
        {
            place = owner.ownedPlace;
        }
        else if (key && !player.HasItem(key.index))
        {
            Message("Locked");
            return;
        }

        // Any open inventory closes before the move.
        SvStopInventory();
        Transform spawnT = place.mainDoor.spawnPoint;
        SvReset(spawnT.position, spawnT.rotation, place.GetIndex());
    }

    public void SvExitPlace(int ID)
    {
        ShExit exit = manager.FindByID<ShExit>(ID);

        // Exiting needs a nearby exit and a capable player inside and on foot.
        if (!Near(exit) || player.curTransport || player.IsOutside() || !player.IsCapable())
        {
            return;
        }

        SvStopInventory();
        // The exit leads through svDoor.other to the door outside and its place.
        ShDoor door = exit.svDoor.other;
        SvReset(door.spawnPoint.position, door.spawnPoint.rotation, door.GetPlaceIndex());
    }

    /// <summary>
    /// A player near the owner and the apartment door is let in.
    /// </summary>
    public void SvInvite(int ID)
    {
        ShPlayer target = manager.FindByID<ShPlayer>(ID);

        // The guest must be near the owner and not already in the owner's copy.
        if (Near(target) && player.ownedApartment && target.GetPlace() != player.ownedPlace)
        {
            target.svPlayer.Message(player.username + " invited you in");
            // This player is passed as owner, so the guest lands in this player's copy.
            // SvEnterPlace still checks that the guest is near the entrance.
            target.svPlayer.SvEnterPlace(player.ownedApartment.ID, player);
        }
    }

    public void SvKickOut(int ID)
    {
        ShPlayer target = manager.FindByID<ShPlayer>(ID);

        // No nearness is needed; anyone in the owner's copy can be put out.
        if (target && target != player && player.ownedApartment && target.GetPlace() == player.ownedPlace)
        {
            target.svPlayer.PutOutside(player.ownedApartment);
        }
    }

    private void PutOutside(ShApartment apartment)
    {
        SvStopInventory();
        // The kicked player lands at the apartment's outdoor spawn point.
        SvReset(apartment.spawnPoint.position, apartment.spawnPoint.rotation, apartment.GetPlaceIndex());
    }

    public void SvSellApartment()
    {
        ShApartment apartment = player.ownedApartment;

        if (apartment)
        {
            // Selling pays back the apartment's value, then removes the copy.
            player.TransferMoney(DeltaInv.AddToMe, apartment.value, true);
            RemoveApartment();
        }
    }

    /// <summary>
    /// Everyone inside goes out the door, everything inside goes, and the copy of the interior is
    /// removed on every side.
    /// </summary>
    private void RemoveApartment()
    {
        ShApartment apartment = player.ownedApartment;
        Place place = player.ownedPlace;
        // The index is read before the place leaves the list.
        byte placeIndex = place.GetIndex();

        // Loops over a copy, because destroying entities changes the list.
        foreach (ShEntity entity in manager.entities.ToArray())
        {
            if (entity.GetParent() == place.transform)
            {
                ShPlayer inside = entity as ShPlayer;
                if (inside)
                {
                    inside.svPlayer.PutOutside(apartment);
                }
                else
                {
                    entity.Destroy();
                }
            }
        }

        // The offset is freed for the next copy.
        apartment.svApartment.clones.Remove(ownedOffset);
        apartment.svApartment.availableOffsets.Enqueue(ownedOffset);
        player.ownedApartment = null;
        player.ownedPlace = null;

        // Clients are told before the place list shifts, so the index still names the same place.
        SendToAll(Channel.Reliable, ClPacket.DestroyApartment, placeIndex);
        manager.places.RemoveAt(placeIndex);
        // Unparented now, so the later places' sibling indices shift at once, as the list did.
        place.transform.SetParent(null);
        Destroy(place.transform.gameObject);
    }

    #endregion

    #region Votes, chat and requests

    public void SvStartVote(byte voteIndex, int ID)
    {
        // Only one vote can run at a time, and a player who ever started a vote may not start
        // another.
        if (svManager.vote != null || voteIndex >= manager.votes.Length || svManager.startedVote.Contains(player))
        {
            return;
        }

        Vote vote = manager.votes[voteIndex];

        if (vote.CheckVote(ID))
        {
            svManager.vote = vote;
            svManager.startedVote.Add(player);
            // The starter counts as the first yes.
            svManager.votedPlayers.Clear();
            svManager.votedPlayers.Add(player);
            SendToAll(Channel.Reliable, ClPacket.StartVote, voteIndex, ID);
            SendToAll(Channel.Reliable, ClPacket.VoteUpdate, svManager.votedPlayers.Count);
            svManager.StartCoroutine(svManager.StartVote());
        }
    }

    public void SvVoteYes()
    {
        // Each player counts once per vote.
        if (svManager.vote != null && !svManager.votedPlayers.Contains(player))
        {
            svManager.votedPlayers.Add(player);
            SendToAll(Channel.Reliable, ClPacket.VoteUpdate, svManager.votedPlayers.Count);
        }
    }

    public void SvGlobalChatMessage(string message)
    {
        // Global chat goes to every other player.
        SendToAllOthers(Channel.Unsequenced, ClPacket.GlobalChatMessage, player.ID, message);
    }

    public void SvLocalChatMessage(string message)
    {
        // Local chat reaches only players near this one.
        SendToLocalPlayers(Channel.Unsequenced, ClPacket.LocalChatMessage, player.ID, message);
    }

    public void SvVoiceChat(byte[] data)
    {
        // Voice data goes unreliable to nearby players.
        SendToLocalPlayers(Channel.Unreliable, ClPacket.VoiceChat, player.ID, data);
    }

    /// <summary>
    /// F1 lists the keys, F2 shows the own status, F3 who is online, F4 the server info; the same
    /// key again closes the menu.
    /// </summary>
    public void SvFunctionKey(byte key)
    {
        // Pressing the open menu's key again closes it.
        if (key == functionKey)
        {
            functionKey = 0;
            SendToSelf(Channel.Reliable, ClPacket.CloseFunctionMenu);
            return;
        }

        string text;

        switch (key)
        {
            case 1:
                text = "F1: Keys\nF2: Status\nF3: Players online\nF4: Server info";
                break;
            case 2:
                // The jail line rounds up, so 4.2 seconds left shows as 5 s.
                text = "Job: " + player.job.info.jobName + "\nBank: $" + bankBalance + "\nWanted level: " + player.wantedLevel
                    + "\nCrimes: " + player.offenses.Count + (player.IsPrisoner() ? "\nJail left: " + Mathf.CeilToInt(jailEndTime - Time.time) + " s" : string.Empty);
                break;
            case 3:
                text = string.Join("\n", svManager.players.Select(p => p.username + " (" + p.job.info.jobName + ")"));
                break;
            // F4 closes any open menu and sends the server info again.
            case 4:
                functionKey = 0;
                SendToSelf(Channel.Reliable, ClPacket.CloseFunctionMenu);
                SendToSelf(Channel.Reliable, ClPacket.ServerInfo, File.ReadAllText(svManager.serverInfoFile));
                return;
            default:
                return;
        }

        functionKey = key;
        SendToSelf(Channel.Reliable, ClPacket.ShowFunctionMenu, text);
    }

    /// <summary>
    /// A phone call reaches everyone working the called job.
    /// </summary>
    public void SvSendCall(byte callIndex)
    {
        // An out-of-range call index is ignored.
        if (callIndex >= manager.phoneCalls.Length)
        {
            return;
        }

        PhoneCall call = manager.phoneCalls[callIndex];
        int answered = 0;

        foreach (ShPlayer other in svManager.players)
        {
            // Everyone else working the called job hears the call; the count tells the caller how
            // many did.
            if (other != player && other.job.jobIndex == call.jobIndex)
            {
                other.svPlayer.Message(player.username + " is calling for a " + other.job.info.jobName);
                answered++;
            }
        }

        Message(answered > 0 ? "Calling " + answered + " " + player.jobs[call.jobIndex].info.jobName + "(s)" : "Nobody answered");
    }

    /// <summary>
    /// A request for an item goes to every delivery driver.
    /// </summary>
    public void RequestAdd(int index)
    {
        // An out-of-range item index is ignored.
        if (index < 0 || index >= manager.requestItems.Length)
        {
            return;
        }

        RequestItem requestItem = manager.requestItems[index];
        int drivers = 0;

        // Every other delivery driver gets the request.
        foreach (ShPlayer other in svManager.players)
        {
            if (other != player && other.job.jobIndex == JobIndex.DeliveryDriver)
            {
                other.RequestAdd(player, requestItem);
                drivers++;
            }
        }

        Message(drivers > 0 ? "Requested " + requestItem.item.itemName : "No delivery drivers available");
    }

    /// <summary>
    /// The driver picks the item up; the other drivers drop the request.
    /// </summary>
    public void SvAcceptRequest(int ID)
    {
        ShPlayer requester = manager.FindByID<ShPlayer>(ID);
        RequestItem requestItem;

        // A duplicate acceptance fails at deliveries.Add.
        if (!requester || !player.requests.TryGetValue(requester, out requestItem) || !deliveries.Add(requester))
        {
            return;
        }

        // All other drivers drop the same request.
        foreach (ShPlayer other in svManager.players)
        {
            if (other != player && other.requests.ContainsKey(requester))
            {
                other.RequestRemove(requester);
            }
        }

        // The driver gets one unit of the item now; the requester pays for it on delivery.
        player.TransferItem(DeltaInv.AddToMe, requestItem.item.index, 1, true);
        requester.svPlayer.Message(player.username + " is delivering your " + requestItem.item.itemName);
    }

    public void SvDenyRequest(int ID)
    {
        ShPlayer requester = manager.FindByID<ShPlayer>(ID);

        if (requester && player.requests.ContainsKey(requester))
        {
            // Only this driver's copy of the request is dropped.
            player.RequestRemove(requester);
            deliveries.Remove(requester);
            requester.svPlayer.Message(player.username + " denied your request");
        }
    }

    /// <summary>
    /// The item is handed over for its value.
    /// </summary>
    public void SvDeliverItem(int ID)
    {
        ShPlayer requester = manager.FindByID<ShPlayer>(ID);
        RequestItem requestItem;

        // Delivery needs the requester near and the item carried.
        if (!Near(requester) || !player.requests.TryGetValue(requester, out requestItem) || !player.HasItem(requestItem.item.index))
        {
            return;
        }

        // The price is the item's listed value.
        int price = requestItem.item.value;

        if (requester.MyMoneyCount() < price)
        {
            Message(requester.username + " can't pay $" + price);
            return;
        }

        // The money moves before the item; the request and the delivery mark are cleared last.
        requester.TransferMoney(DeltaInv.RemoveFromMe, price, true);
        player.TransferMoney(DeltaInv.AddToMe, price, true);
        player.TransferItem(DeltaInv.RemoveFromMe, requestItem.item.index, 1, true);
        requester.TransferItem(DeltaInv.AddToMe, requestItem.item.index, 1, true);
        player.RequestRemove(requester);
        deliveries.Remove(requester);
    }

    public void SvBombVault(int ID)
    {
        ShVault vault = manager.FindByID<ShVault>(ID);

        // A bomb can only go on a vault in its normal state, carried by a capable player.
        if (Near(vault) && vault.vaultState == ShVault.normal && player.HasItem(manager.bomb.index) && player.IsCapable())
        {
            player.TransferItem(DeltaInv.RemoveFromMe, manager.bomb.index, 1, true);
            // Bombing changes the vault's state and is a demolition crime.
            vault.svVault.SvSetVault(ShVault.bomb);
            SvAddCrime(CrimeIndex.Demolition);
        }
    }

    #endregion

    #region Admin

    private ShPlayer AdminTarget(int ID)
    {
        ShPlayer target = manager.FindByID<ShPlayer>(ID);
        // Every admin command goes through here: the player must be an admin and may not target
        // themselves.
        return player.admin && target && target != player ? target : null;
    }

    public void SvKick(int ID)
    {
        ShPlayer target = AdminTarget(ID);

        // Bots can't be kicked or banned, since they have no connection.
        if (target && !target.svPlayer.IsServerside())
        {
            SendToAll(Channel.Unsequenced, ClPacket.GameMessage, target.username + " was kicked");
            svManager.Kick(target.svPlayer.connection);
        }
    }

    public void SvBan(int ID)
    {
        ShPlayer target = AdminTarget(ID);

        if (target && !target.svPlayer.IsServerside())
        {
            SendToAll(Channel.Unsequenced, ClPacket.GameMessage, target.username + " was banned");
            svManager.AddBanned(target);
            svManager.Disconnect(target.svPlayer.connection);
        }
    }

    /// <summary>
    /// Handcuffed, and jailed for any crimes.
    /// </summary>
    public void SvArrest(int ID)
    {
        ShPlayer target = AdminTarget(ID);

        if (target && !target.IsDead())
        {
            // Arrest handcuffs the target. Jail follows only if the target's crimes add up to some
            // time.
            target.svPlayer.Arrest();

            float time = target.svPlayer.JailTime();
            if (time > 0f)
            {
                target.svPlayer.SendToJail(time);
            }
        }
    }

    /// <summary>
    /// The admin goes to the player.
    /// </summary>
    public void SvTeleport(int ID)
    {
        ShPlayer target = AdminTarget(ID);

        if (target)
        {
            SvStopInventory();
            SvExitTransport();
            // The admin lands at the target's position and place.
            SvReset(target.GetPosition(), target.GetRotation(), target.GetPlaceIndex());
        }
    }

    public void SvRemoveJob(int ID)
    {
        ShPlayer target = AdminTarget(ID);

        if (target)
        {
            // Prisoners are relocated out of jail; others stay where they are.
            target.svPlayer.SvResetJob(target.IsPrisoner());
        }
    }

    public void SvTimescale(float timescale)
    {
        // Only a positive time scale is accepted, and every client is told.
        if (player.admin && timescale > 0f)
        {
            manager.SetTimescale(timescale);
            SendToAll(Channel.Reliable, ClPacket.Timescale, timescale);
        }
    }

    #endregion
}
