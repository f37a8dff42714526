/*
 * Runs the client side of a networked game session: it opens the connection, turns server packets
 * into changes to entities, the local player and the UI, sends packets back, and manages menus and
 * the cursor. ConnectToServer fills a table that maps each packet's first byte to a handler and
 * starts a polling coroutine. Once connected, a second coroutine reads events each frame and
 * passes each data packet to its handler, which reads its fields in order from a shared reader.
 * Errors and disconnects end in ReloadGame, which sets the host to -1 so both loops and
 * SendToServer stop. The UI helpers keep at most one current menu, one function menu, one action
 * menu, timer, counter and vote panel at a time, destroying the old one before creating the next.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using System.IO;
using Codecs;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class ClManager : MonoBehaviour
{
    /// <summary>
    /// Entities the server has activated for this client: ActivateEntity adds them, and
    /// DeactivateEntity and DestroyEntity remove them. Being a set, adding the same entity twice
    /// has no effect.
    /// </summary>
    [NonSerialized] public HashSet<ShEntity> localEntities = new HashSet<ShEntity>();

    /// <summary>
    /// Maps the first byte of each received packet to the method that reads the rest of it;
    /// UpdateHandlers fills it and ClientLoop looks it up.
    /// </summary>
    Dictionary<byte, Action<NetworkReader>> handler = new Dictionary<byte, Action<NetworkReader>>();

    [SerializeField] protected ShManager manager;

    /*
     * Prefabs
     */

    public Shader outlineShader;
    public AudioClip[] footstepClips;
    public AudioClip[] consumableClips;

    public GameObject mapMarkerPrefab;

    [SerializeField] public GameObject smokePrefab;
    [SerializeField] public GameObject firePrefab;
    [SerializeField] public GameObject explosionPrefab;

    /*
     * Info
     */
    [NonSerialized] public ShPlayer myPlayer;
    /// <summary>
    /// Nothing in this class assigns this or myPlayer; handlers that use myPlayer need it set
    /// before their packets arrive.
    /// </summary>
    [NonSerialized] public int myID;

    /// <summary>
    /// While false, each AddEntity packet advances the progress menu, if that is the open menu.
    /// </summary>
    [NonSerialized] public bool loaded;
    [NonSerialized] public int transmitFrequency = 8000;
    [NonSerialized] public int sampleSize = 320;

    /*
     * UI
     */

    public EventSystem eventSystem;
    public RectTransform UIRect;

    [SerializeField] GameObject mainMenu;
    [SerializeField] GameObject entityActionMenu;
    [SerializeField] GameObject timescaleMenu;
    [SerializeField] GameObject equipmentInventoryMenu;
    [SerializeField] GameObject furnitureInventoryMenu;
    [SerializeField] GameObject viewInventoryMenu;
    [SerializeField] GameObject shoppingInventoryMenu;
    [SerializeField] GameObject searchingInventoryMenu;
    [SerializeField] GameObject searchedInventoryMenu;
    [SerializeField] GameObject tradeInventoryMenu;
    [SerializeField] GameObject ATMMenu;
    [SerializeField] GameObject playersMenu;
    [SerializeField] GameObject loginMenu;
    [SerializeField] GameObject registerMenu;
    [SerializeField] GameObject progressMenu;
    [SerializeField] GameObject chatMenu;
    [SerializeField] GameObject pauseMenu;
    [SerializeField] GameObject requestItemsMenu;
    [SerializeField] GameObject requestsMenu;
    [SerializeField] GameObject missionsMenu;
    [SerializeField] GameObject adminMenu;
    [SerializeField] GameObject serverInfoMenu;
    [SerializeField] GameObject gameMessagePrefab;
    [SerializeField] GameObject inventoryMessagePrefab;
    [SerializeField] GameObject iconPrefab;
    public Transform legendT;
    public Transform gameMessageBox;
    public Transform inventoryMessageBox;
    [SerializeField] GameObject crimeMenu;
    [SerializeField] GameObject HUDPrefab;
    [SerializeField] GameObject timerPrefab;
    [SerializeField] GameObject counterPrefab;
    [SerializeField] GameObject functionMenu;

    public GameObject voteMissionPrefab;
    public GameObject voteKickPrefab;

    [NonSerialized] public bool lockedCursor = false;
    [NonSerialized] public Menu currentMenu;
    [NonSerialized] public FunctionMenu currentFunctionMenu;
    [NonSerialized] public ActionMenu currentActionMenu;
    [NonSerialized] public HUD HUD;
    [NonSerialized] public Timer timer;
    [NonSerialized] public Counter counter;
    [NonSerialized] public VotePanel votePanel;

    /// <summary>
    /// Maximum number of children kept in each message box; LimitChildren trims the oldest ones
    /// past it.
    /// </summary>
    [SerializeField] int messageLimit;

    public OpusEncoder encoder;
    public OpusDecoder decoder;

    /// <summary>
    /// Encodes float samples into output with the Opus encoder and returns the encoder's result
    /// unchanged.
    /// </summary>
    public int Compress(float[] input, ref byte[] output)
    {
        return encoder.EncodeFloat(input, ref output);
    }

    /// <summary>
    /// Decodes Opus data into output and returns the decoder's result unchanged.
    /// </summary>
    public int Decompress(byte[] data, ref float[] output)
    {
        return decoder.DecodeFloat(data, ref output);
    }

    #region Handlers

    /// <summary>
    /// Dictionary.Add throws on a duplicate key, so each packet ID can be registered only once per
    /// dictionary; ConnectToServer calls this before the network starts.
    /// </summary>
    protected void UpdateHandlers()
    {
        // Voice data arrives under ClPacket.VoiceChat.
        handler.Add(ClPacket.VoiceChat, VoiceChat);
        handler.Add(ClPacket.UpdateTime, UpdateTime);
        handler.Add(ClPacket.AddEntity, AddEntity);
        handler.Add(ClPacket.DestroyEntity, DestroyEntity);
        handler.Add(ClPacket.DeactivateEntity, DeactivateEntity);
        handler.Add(ClPacket.ActivateEntity, ActivateEntity);
        handler.Add(ClPacket.UpdateHard, UpdateHard);
        handler.Add(ClPacket.UpdateSmooth, UpdateSmooth);
        handler.Add(ClPacket.SetJob, SetJob);
        handler.Add(ClPacket.Murder, Murder);
        handler.Add(ClPacket.GameMessage, GameMessage);
        handler.Add(ClPacket.TransferItem, TransferItem);
        handler.Add(ClPacket.View, View);
        handler.Add(ClPacket.Searching, Searching);
        handler.Add(ClPacket.Shopping, Shopping);
        handler.Add(ClPacket.ShowTradeInventory, ShowTradeInventory);
        handler.Add(ClPacket.ShowSearchedInventory, ShowSearchedInventory);
        handler.Add(ClPacket.SetEquipable, SetEquipable);
        handler.Add(ClPacket.SetWearable, SetWearable);
        handler.Add(ClPacket.OtherConfirmed, OtherConfirmed);
        handler.Add(ClPacket.SelfFinalized, SelfFinalized);
        handler.Add(ClPacket.OtherFinalized, OtherFinalized);
        handler.Add(ClPacket.FinishTrade, FinishTrade);
        handler.Add(ClPacket.UpdateShopValue, UpdateShopValue);
        handler.Add(ClPacket.Fire, Fire);
        handler.Add(ClPacket.EnterTransport, EnterTransport);
        handler.Add(ClPacket.ExitTransport, ExitTransport);
        handler.Add(ClPacket.TransportState, TransportState);
        handler.Add(ClPacket.TransportOwner, TransportOwner);
        handler.Add(ClPacket.UpdateHealth, UpdateHealth);
        handler.Add(ClPacket.HandsUp, HandsUp);
        handler.Add(ClPacket.ShowCrimes, ShowCrimes);
        handler.Add(ClPacket.DestroyMenu, DestroyMenu);
        handler.Add(ClPacket.ClearCrimes, ClearCrimes);
        handler.Add(ClPacket.AddCrime, AddCrime);
        handler.Add(ClPacket.SetAdmin, SetAdmin);
        handler.Add(ClPacket.Spawn, Spawn);
        handler.Add(ClPacket.Effect, Effect);
        handler.Add(ClPacket.Stat, Stat);
        handler.Add(ClPacket.Jail, Jail);
        handler.Add(ClPacket.ShowATMMenu, ShowATMMenu);
        handler.Add(ClPacket.UpdateBalance, UpdateBalance);
        handler.Add(ClPacket.GlobalChatMessage, GlobalChatMessage);
        handler.Add(ClPacket.LocalChatMessage, LocalChatMessage);
        handler.Add(ClPacket.Reload, Reload);
        handler.Add(ClPacket.Timer, Timer);
        handler.Add(ClPacket.StopTimer, StopTimer);
        handler.Add(ClPacket.Repair, Repair);
        handler.Add(ClPacket.SetSiren, SetSiren);
        handler.Add(ClPacket.FailPassword, FailPassword);
        handler.Add(ClPacket.ServerInfo, ServerInfo);
        handler.Add(ClPacket.JailScores, JailScores);
        handler.Add(ClPacket.Jump, Jump);
        handler.Add(ClPacket.Stance, Stance);
        handler.Add(ClPacket.SetParent, SetParent);
        handler.Add(ClPacket.Explode, Explode);
        handler.Add(ClPacket.SerializedItems, SerializedItems);
        handler.Add(ClPacket.SerializedWearables, SerializedWearables);
        handler.Add(ClPacket.SerializedOffenses, SerializedOffenses);
        handler.Add(ClPacket.Timescale, Timescale);
        handler.Add(ClPacket.StartVote, StartVote);
        handler.Add(ClPacket.VoteUpdate, VoteUpdate);
        handler.Add(ClPacket.CounterUpdate, CounterUpdate);
        handler.Add(ClPacket.Reset, Reset);
        handler.Add(ClPacket.SetVault, SetVault);
        handler.Add(ClPacket.SetTerritory, SetTerritory);
        handler.Add(ClPacket.TerritoryStats, TerritoryStats);
        handler.Add(ClPacket.CloneInterior, CloneInterior);
        handler.Add(ClPacket.ApartmentOwner, ApartmentOwner);
        handler.Add(ClPacket.DestroyApartment, DestroyApartment);
        handler.Add(ClPacket.ProgressMenu, ProgressMenu);
        handler.Add(ClPacket.RequestAdd, RequestAdd);
        handler.Add(ClPacket.RequestRemove, RequestRemove);
        handler.Add(ClPacket.ShowFunctionMenu, ShowFunctionMenu);
        handler.Add(ClPacket.CloseFunctionMenu, CloseFunctionMenu);
        handler.Add(ClPacket.Force, Force);
    }

    /// <summary>
    /// Reads an entity ID, then a position and rotation, and snaps the entity to them at once. An
    /// unknown ID is ignored, and the position and rotation are then left unread.
    /// </summary>
    void UpdateHard(NetworkReader reader)
    {
        ShEntity entity = manager.FindByID<ShEntity>(reader.ReadInt32());

        if (entity)
        {
            entity.clEntity.ResetTransformAndStates(reader.ReadVector3(), reader.ReadQuaternion());
        }
    }

    /// <summary>
    /// Like UpdateHard, but for physical entities: the new position and rotation go to
    /// UpdateLatestState, not straight onto the transform.
    /// </summary>
    void UpdateSmooth(NetworkReader reader)
    {
        ShPhysical entity = manager.FindByID<ShPhysical>(reader.ReadInt32());

        if (entity)
        {
            entity.clPhysical.UpdateLatestState(reader.ReadVector3(), reader.ReadQuaternion());
        }
    }

    /// <summary>
    /// Packet layout: prefab index, entity ID, then entity data read by the entity's own
    /// ClEntityData.
    /// </summary>
    void AddEntity(NetworkReader reader)
    {
        // During the initial load each new entity counts one step, toward the limit
        // ShowProgressMenu set.
        if (!loaded)
        {
            ProgressMenu progressMenu = currentMenu as ProgressMenu;

            if (progressMenu)
            {
                progressMenu.IncrementProgress();
            }
        }

        // The prefab is picked by the first int and parented under the first place.
        GameObject instance = Instantiate(manager.GetEntity(reader.ReadInt32()).gameObject, manager.places[0].transform);
        ShEntity entity = instance.GetComponent<ShEntity>();
        // The order PreInitialize, ClEntityData, Initialize is kept, so the ID and manager are set
        // before the entity reads its data and initializes.
        entity.PreInitialize(reader.ReadInt32(), manager, this);
        entity.clEntity.ClEntityData(reader);
        entity.Initialize();
    }

    void UpdateTime(NetworkReader reader)
    {
        // Two floats and an int, read left to right, go straight to the manager.
        manager.ClUpdateTime(reader.ReadSingle(), reader.ReadSingle(), reader.ReadInt32());
    }

    void DestroyEntity(NetworkReader reader)
    {
        ShEntity entity = manager.FindByID(reader.ReadInt32());

        if (entity)
        {
            // Removed from the active set before Destroy, so no destroyed entity stays in
            // localEntities.
            localEntities.Remove(entity);
            entity.Destroy();
        }
    }

    void ActivateEntity(NetworkReader reader)
    {
        // An unknown ID is logged and the rest of the packet is left unread.
        ShEntity entity = manager.FindByID(reader.ReadInt32());

        if (!entity)
        {
            Debug.Log("Activate: Major Error");
            return;
        }

        // The entity reads its own activation data from the same reader before it joins the active
        // set.
        entity.clEntity.ClActivateEntity(reader);
        localEntities.Add(entity);
    }

    void DeactivateEntity(NetworkReader reader)
    {
        ShEntity entity = manager.FindByID(reader.ReadInt32());

        if (!entity)
        {
            Debug.Log("Deactivate: Major Error");
            return;
        }

        entity.clEntity.ClDeactivateEntity();
        localEntities.Remove(entity);
    }

    /// <summary>
    /// Crime type as one byte for the local player.
    /// </summary>
    void AddCrime(NetworkReader reader)
    {
        myPlayer.AddCrime(reader.ReadByte());
    }

    void SetAdmin(NetworkReader reader)
    {
        // The packet carries no data; receiving it marks the local player as admin.
        myPlayer.admin = true;
    }

    void Jump(NetworkReader reader)
    {
        // Unlike UpdateHard, the result is used without a check, so the ID must name a known
        // player.
        ShPlayer player = manager.FindByID<ShPlayer>(reader.ReadInt32());
        player.clPlayer.ClJump();
    }

    void Stance(NetworkReader reader)
    {
        ShPlayer player = manager.FindByID<ShPlayer>(reader.ReadInt32());
        // The stance is one byte that follows the player ID.
        player.clPlayer.ClSetStance(reader.ReadByte());
    }

    void SetParent(NetworkReader reader)
    {
        // The byte is an index into manager.places; the local player is moved under that place's
        // transform.
        myPlayer.SetParent(manager.places[reader.ReadByte()].transform);
    }

    void SerializedItems(NetworkReader reader)
    {
        // Length-prefixed byte block, handed whole to the player to deserialize.
        myPlayer.DeserializeMyItems(reader.ReadBytesAndSize());
    }

    void SerializedWearables(NetworkReader reader)
    {
        myPlayer.DeserializeWearables(reader.ReadBytesAndSize());
    }

    void SerializedOffenses(NetworkReader reader)
    {
        myPlayer.DeserializeOffenses(reader.ReadBytesAndSize());
    }

    void Timescale(NetworkReader reader)
    {
        // Passes one float to the manager as the new time scale.
        manager.SetTimescale(reader.ReadSingle());
    }

    void StartVote(NetworkReader reader)
    {
        // Vote type byte first, then an int ID, both passed to ShowVoteMenu.
        ShowVoteMenu(reader.ReadByte(), reader.ReadInt32());
    }

    void VoteUpdate(NetworkReader reader)
    {
        // With no vote panel open the update is dropped and its value left unread.
        if (votePanel)
        {
            votePanel.UpdateResult(reader.ReadInt32());
        }
    }

    void CounterUpdate(NetworkReader reader)
    {
        // A count of zero or less removes the counter; see UpdateCounter.
        UpdateCounter(reader.ReadInt32());
    }

    void Reset(NetworkReader reader)
    {
        ShEntity entity = manager.FindByID(reader.ReadInt32());
        // C# evaluates arguments left to right, so position, rotation and place byte are read in
        // the order the packet holds them.
        entity.Reset(reader.ReadVector3(), reader.ReadQuaternion(), manager.places[reader.ReadByte()].transform);
    }

    void Stat(NetworkReader reader)
    {
        // Stat index byte, then the new value, for the HUD made by StartHUD.
        HUD.UpdateStat(reader.ReadByte(), reader.ReadSingle());
    }

    void Explode(NetworkReader reader)
    {
        // Only transports explode here; other or unknown IDs are ignored.
        ShTransport transport = manager.FindByID<ShTransport>(reader.ReadInt32());

        if (transport)
        {
            transport.clTransport.Explode();
        }
    }

    void VoiceChat(NetworkReader reader)
    {
        ShPlayer player = manager.FindByID<ShPlayer>(reader.ReadInt32());
        // Compressed voice bytes go to the player's client component.
        player.clPlayer.ClVoiceChat(reader.ReadBytesAndSize());
    }

    void Effect(NetworkReader reader)
    {
        myPlayer.StartEffect(reader.ReadByte());
    }

    void ShowCrimes(NetworkReader reader)
    {
        // The player's offenses are loaded from the packet before the crime menu is built for that
        // player.
        ShPlayer player = manager.FindByID<ShPlayer>(reader.ReadInt32());
        player.DeserializeOffenses(reader.ReadBytesAndSize());
        ShowCrimeMenu(player);
    }

    void ClearCrimes(NetworkReader reader)
    {
        ShPlayer player = manager.FindByID<ShPlayer>(reader.ReadInt32());
        player.ClearCrimes();
    }

    void EnterTransport(NetworkReader reader)
    {
        ShPlayer player = manager.FindByID<ShPlayer>(reader.ReadInt32());
        // Transport ID as an int, then a byte, in that order.
        player.clPlayer.ClEnterTransport(reader.ReadInt32(), reader.ReadByte());
    }

    void ExitTransport(NetworkReader reader)
    {
        ShPlayer player = manager.FindByID<ShPlayer>(reader.ReadInt32());
        player.clPlayer.ClExitTransport();
    }

    void FinishTrade(NetworkReader reader)
    {
        // One boolean passed to the local player's trade finish.
        myPlayer.clPlayer.ClFinishTrade(reader.ReadBoolean());
    }

    void Fire(NetworkReader reader)
    {
        ShPlayer player = manager.FindByID<ShPlayer>(reader.ReadInt32());

        // Shots from unknown players are ignored.
        if (player)
        {
            player.Fire();
        }
    }

    void GameMessage(NetworkReader reader)
    {
        // Shown through ShowGameMessage, so rich text is on.
        ShowGameMessage(reader.ReadString());
    }

    void SetJob(NetworkReader reader)
    {
        ShPlayer player = manager.FindByID<ShPlayer>(reader.ReadInt32());
        player.clPlayer.ClSetJob(reader.ReadByte());
    }

    void Murder(NetworkReader reader)
    {
        // The victim ID is read only when the murderer is known; otherwise the rest of the packet
        // is skipped. Both must be found for the message to show.
        ShPlayer murderer = manager.FindByID<ShPlayer>(reader.ReadInt32());

        if (murderer)
        {
            ShPlayer victim = manager.FindByID<ShPlayer>(reader.ReadInt32());

            if (victim)
            {
                ShowGameMessage(murderer.username + " murdered " + victim.username);
            }
        }
    }

    void HandsUp(NetworkReader reader)
    {
        // The packet carries no data; only a fixed message is shown.
        ShowGameMessage("Hands up!");
    }

    /// <summary>
    /// OtherConfirmed and OtherFinalized both unlock the trade buttons, differing only in the flag
    /// passed; SelfFinalized locks them.
    /// </summary>
    void OtherConfirmed(NetworkReader reader)
    {
        myPlayer.clPlayer.ClUnlockButtons(true);
    }

    void OtherFinalized(NetworkReader reader)
    {
        myPlayer.clPlayer.ClUnlockButtons(false);
    }

    void SelfFinalized(NetworkReader reader)
    {
        myPlayer.clPlayer.ClLockButtons();
    }

    void Searching(NetworkReader reader)
    {
        // An int, then a length-prefixed byte block, both for the local player's search view.
        myPlayer.clPlayer.ClSearching(reader.ReadInt32(), reader.ReadBytesAndSize());
    }

    void SetEquipable(NetworkReader reader)
    {
        ShPlayer player = manager.FindByID<ShPlayer>(reader.ReadInt32());
        // The equipable is sent as an int after the player ID.
        player.clPlayer.ClSetEquipable(reader.ReadInt32());
    }

    void SetWearable(NetworkReader reader)
    {
        ShPlayer player = manager.FindByID<ShPlayer>(reader.ReadInt32());
        player.SetWearable(reader.ReadInt32());
    }

    void Shopping(NetworkReader reader)
    {
        // Same layout as Searching: an int, then a length-prefixed byte block.
        myPlayer.clPlayer.ClShopping(reader.ReadInt32(), reader.ReadBytesAndSize());
    }

    void ShowSearchedInventory(NetworkReader reader)
    {
        myPlayer.clPlayer.ClShowSearchedInventory();
    }

    void ShowTradeInventory(NetworkReader reader)
    {
        myPlayer.clPlayer.ClShowTradeInventory(reader.ReadInt32());
    }

    void Spawn(NetworkReader reader)
    {
        ShEntity entity = manager.FindByID(reader.ReadInt32());
        // Same layout as Reset: position, rotation, place index byte.
        entity.Spawn(reader.ReadVector3(), reader.ReadQuaternion(), manager.places[reader.ReadByte()].transform);
    }

    void DestroyMenu(NetworkReader reader)
    {
        // Uses DestroyCurrentMenu, not CloseCurrentMenu, so the menu's DestroyMenu runs.
        DestroyCurrentMenu();
    }

    void TransferItem(NetworkReader reader)
    {
        // A byte and two ints, in that order, with the final argument fixed to true.
        myPlayer.TransferItem(reader.ReadByte(), reader.ReadInt32(), reader.ReadInt32(), true);
    }

    void UpdateHealth(NetworkReader reader)
    {
        ShMovable movable = manager.FindByID<ShMovable>(reader.ReadInt32());
        // Health arrives as a float; the second argument is always false here.
        movable.clMovable.ClUpdateHealth(reader.ReadSingle(), false);
    }

    void UpdateShopValue(NetworkReader reader)
    {
        // Two ints, passed in the order read.
        myPlayer.clPlayer.ClUpdateShopValue(reader.ReadInt32(), reader.ReadInt32());
    }

    void TransportState(NetworkReader reader)
    {
        ShTransport transport = manager.FindByID<ShTransport>(reader.ReadInt32());
        // The vehicle state is one byte after the transport ID.
        transport.clTransport.ClVehicleState(reader.ReadByte());
    }

    void TransportOwner(NetworkReader reader)
    {
        // The transport is looked up by ID and added to the local player's owned list.
        myPlayer.ownedTransports.Add(manager.FindByID<ShTransport>(reader.ReadInt32()));
    }

    void View(NetworkReader reader)
    {
        myPlayer.clPlayer.ClView(reader.ReadInt32(), reader.ReadBytesAndSize());
    }

    void Jail(NetworkReader reader)
    {
        myPlayer.clPlayer.ClSendToJail(reader.ReadSingle());
    }

    void ShowATMMenu(NetworkReader reader)
    {
        // The balance int is passed through ClShowATMMenu.
        myPlayer.clPlayer.ClShowATMMenu(reader.ReadInt32());
    }

    void UpdateBalance(NetworkReader reader)
    {
        // Balance updates only reach an open ATM menu; otherwise the value is dropped.
        ATMMenu atmMenu = currentMenu as ATMMenu;

        if (atmMenu)
        {
            atmMenu.UpdateBalance(reader.ReadInt32());
        }
    }

    void GlobalChatMessage(NetworkReader reader)
    {
        // Messages from unknown players are not shown.
        ShPlayer player = manager.FindByID<ShPlayer>(reader.ReadInt32());

        if (player)
        {
            ShowChatMessage(player, reader.ReadString());
        }
    }

    void LocalChatMessage(NetworkReader reader)
    {
        ShPlayer player = manager.FindByID<ShPlayer>(reader.ReadInt32());
        // Local chat goes to the speaking player's own client component, not to the shared message
        // box.
        player.clPlayer.ClLocalChatMessage(reader.ReadString());
    }
    
    void Reload(NetworkReader reader)
    {
        ShPlayer player = manager.FindByID<ShPlayer>(reader.ReadInt32());

        // Only guns react; any other held equipable ignores the packet.
        if (player.curEquipable is ShGun)
        {
            ((ShGun)player.curEquipable).ReloadStart();
        }
    }

    void Timer(NetworkReader reader)
    {
        // Time in seconds as a float; ShowTimer replaces any running timer.
        ShowTimer(reader.ReadSingle());
    }

    void StopTimer(NetworkReader reader)
    {
        DestroyTimer();
    }

    void Repair(NetworkReader reader)
    {
        ShTransport transport = manager.FindByID<ShTransport>(reader.ReadInt32());
        // Restores the transport's stats; no data follows the ID.
        transport.RestoreStats();
    }

    void SetSiren(NetworkReader reader)
    {
        ShEmergencyVehicle emergencyVehicle = manager.FindByID<ShEmergencyVehicle>(reader.ReadInt32());
        // One boolean turns the siren on or off.
        emergencyVehicle.clEmergencyVehicle.SetSiren(reader.ReadBoolean());
    }

    void FailPassword(NetworkReader reader)
    {
        // Forwards to the public FailPassword, which acts only when a credential menu is open.
        FailPassword();
    }

    void ServerInfo(NetworkReader reader)
    {
        ShowServerInfoMenu(reader.ReadString());
    }

    void JailScores(NetworkReader reader)
    {
        ShJail jail = manager.FindByID<ShJail>(reader.ReadInt32());
        // Two score bytes, in the order read.
        jail.clJail.SetScores(reader.ReadByte(), reader.ReadByte());
    }

    void SetVault(NetworkReader reader)
    {
        ShVault vault = manager.FindByID<ShVault>(reader.ReadInt32());
        // A state byte, with the flag fixed to true.
        vault.clVault.ClSetVault(reader.ReadByte(), true);
    }

    void SetTerritory(NetworkReader reader)
    {
        ShTerritory territory = manager.FindByID<ShTerritory>(reader.ReadInt32());
        // Two signed bytes, read in order, then a flag fixed to true.
        territory.clTerritory.ClSetTerritory(reader.ReadSByte(), reader.ReadSByte(), true);
    }

    void TerritoryStats(NetworkReader reader)
    {
        // String concatenation runs left to right, so the three ints are read as defender lives,
        // attacker lives and time left; for 3, 2 and 60 it shows "Defender lives: 3 Attacker
        // lives: 2 Timeleft: 60".
        ShowGameMessage("Defender lives: " + reader.ReadInt32() + " Attacker lives: " + reader.ReadInt32() + " Timeleft: " + reader.ReadInt32());
    }

    void CloneInterior(NetworkReader reader)
    {
        // Three bytes, passed to the manager in order.
        manager.CloneInterior(reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
    }

    void ApartmentOwner(NetworkReader reader)
    {
        // Apartment ID as an int, then a byte.
        myPlayer.clPlayer.ClApartmentOwner(reader.ReadInt32(), reader.ReadByte());
    }

    void DestroyApartment(NetworkReader reader)
    {
        // The index is read once and used both for the ownership check and for the removal.
        byte index = reader.ReadByte();

        // The own apartment is sold: the player owns none, as on the server.
        if (myPlayer && myPlayer.ownedPlace == manager.places[index])
        {
            myPlayer.ownedApartment = null;
            myPlayer.ownedPlace = null;
        }

        // The ownership check runs first because, once the entry is removed, every later place
        // moves down one index, so index then names a different place.
        Destroy(manager.places[index].transform.gameObject);
        manager.places.RemoveAt(index);
    }

    void ProgressMenu(NetworkReader reader)
    {
        // The int is the step limit the progress menu counts AddEntity packets toward.
        ShowProgressMenu(reader.ReadInt32());
    }

    void RequestAdd(NetworkReader reader)
    {
        // The player ID is stored first so it is read before the request item index that follows
        // it.
        int ID = reader.ReadInt32();
        RequestItem requestItem = manager.requestItems[reader.ReadInt32()];
        myPlayer.RequestAdd(manager.FindByID<ShPlayer>(ID), requestItem);
    }

    void RequestRemove(NetworkReader reader)
    {
        // The player is looked up by ID and removed from the local player's requests.
        myPlayer.RequestRemove(manager.FindByID<ShPlayer>(reader.ReadInt32()));
    }

    void ShowFunctionMenu(NetworkReader reader)
    {
        // Replaces any open function menu with one showing the received text.
        ShowFunctionMenu(reader.ReadString());
    }

    void CloseFunctionMenu(NetworkReader reader)
    {
        CloseFunctionMenu();
    }

    void Force(NetworkReader reader)
    {
        // The vector is applied as an impulse to whatever the local player currently controls.
        myPlayer.ActiveControlled().positionRB.AddForce(reader.ReadVector3(), ForceMode.Impulse);
    }

    #endregion

    /// <summary>
    /// Setting the host to -1 first makes both receive loops exit and SendToServer return, before
    /// the transport is shut down and scene 0 is loaded fresh.
    /// </summary>
    public void ReloadGame()
    {
        manager.host = -1;
        NetworkTransport.Shutdown();
        SceneManager.LoadScene(0, LoadSceneMode.Single);
    }

    /// <summary>
    /// Disconnects the last connection ID recorded from a receive, then resets through ReloadGame.
    /// </summary>
    public void DisconnectSelf()
    {
        NetworkTransport.Disconnect(manager.host, manager.rConnection, out manager.rError);
        ReloadGame();
    }

    /// <summary>
    /// Call order: handlers, network, host, then connect; any failure ends in ReloadGame.
    /// </summary>
    public void ConnectToServer(string address)
    {
        UpdateHandlers();
        manager.InitializeNetwork();

        // A negative host ID means the host could not be created.
        manager.host = manager.StartHost(1, 0);

        if (manager.host >= 0)
        {
            int connection = NetworkTransport.Connect(manager.host, address, manager.serverPort, 0, out manager.rError);

            // Connect returns Connection.Error when it cannot connect, so either signal aborts.
            if (manager.rError != 0 || connection == Connection.Error)
            {
                ReloadGame();
                return;
            }

            // The connection is not live yet; ClientConnectLoop waits for the connect event.
            StartCoroutine(ClientConnectLoop());
        }
        else ReloadGame();
    }

    /// <summary>
    /// Waits for the connection to open. It yields only when no event is queued, so several events
    /// can be handled in one frame.
    /// </summary>
    IEnumerator ClientConnectLoop()
    {
        while (manager.host >= 0)
        {
            manager.rData = NetworkTransport.ReceiveFromHost(manager.host, out manager.rConnection, out manager.rChannel, manager.buffer, manager.buffer.Length, out manager.rDataSize, out manager.rError);

            // An error or a disconnect before the connection opens ends the loop and reloads the
            // game.
            if (manager.rError != 0 || manager.rData == NetworkEventType.DisconnectEvent)
            {
                Debug.Log("Exception: Connection Error: " + manager.rError);
                break;
            }

            if (manager.rData == NetworkEventType.ConnectEvent)
            {
                // On connect, client state is set up, the login menu opens, and ClientLoop takes
                // over the receiving.
                manager.InitializeClient();
                ShowLoginMenu();
                StartCoroutine(ClientLoop());
                yield break;
            }
            else if (manager.rData == NetworkEventType.Nothing) yield return null;
        }

        ReloadGame();
    }

    /// <summary>
    /// Handles every queued event each frame and yields only when the queue is empty.
    /// </summary>
    IEnumerator ClientLoop()
    {
        while (manager.host >= 0)
        {
            manager.rData = NetworkTransport.ReceiveFromHost(manager.host, out manager.rConnection, out manager.rChannel, manager.buffer, manager.buffer.Length, out manager.rDataSize, out manager.rError);

            if (manager.rError != 0)
            {
                Debug.Log("Exception: Receiving Error: " + manager.rError);
                ReloadGame();
                yield break;
            }

            switch (manager.rData)
            {
                case NetworkEventType.DataEvent:
                    // A new reader over the shared buffer per packet; the first byte selects the
                    // handler, which reads the rest.
                    manager.reader = new NetworkReader(manager.buffer);
                    byte packet = manager.reader.ReadByte();
                    // A packet ID with no handler registered makes the dictionary lookup throw.
                    handler[packet].Invoke(manager.reader);
                    break;
                case NetworkEventType.DisconnectEvent:
                    ReloadGame();
                    yield break;
                case NetworkEventType.Nothing:
                    yield return null;
                    break;
            }
        }
    }

    /// <summary>
    /// Builds the packet in the shared buffer: the packet byte, then each argument through
    /// manager.WriteObject, and sends writer.Position bytes. With no host the call does nothing.
    /// </summary>
    public void SendToServer(int channel, byte packet, params object[] args)
    {
        if (manager.host < 0)
        {
            return;
        }

        manager.writer = new NetworkWriter(manager.buffer);

        manager.writer.Write(packet);

        foreach (object arg in args)
        {
            manager.WriteObject(arg);
        }

        args = null;

        // A failed send or a nonzero error code logs it and resets the whole client.
        if (!NetworkTransport.Send(manager.host, 1, channel, manager.buffer, manager.writer.Position, out manager.rError) || manager.rError != 0)
        {
            Debug.Log("Exception: Sending Error: " + manager.rError);
            ReloadGame();
        }
    }

    /// <summary>
    /// Any old temp file is deleted first so that only a new one signals the local server; the
    /// check then runs every half second and connects to the local host once the file appears.
    /// </summary>
    public IEnumerator ConnectLocalHostDelay()
    {
        if (File.Exists(manager.serverTempFile))
        {
            File.Delete(manager.serverTempFile);
        }

        WaitForSeconds delay = new WaitForSeconds(.5f);

        do
        {
            yield return delay;

        } while (!File.Exists(manager.serverTempFile));

        ConnectToServer(manager.localHost);
    }

    public void StartMainMenu()
    {
        ShowMenu(mainMenu);
    }

    void Start()
    {
        // The cursor starts visible and free, for either path.
        SetCursorLocked(false);

        // Detect a batch mode build for headless (server only build) and immedieatly run the server code
        if (Environment.CommandLine.Contains(manager.batchmodeArgument))
        {
            manager.InitializeServer();
        }
        else
        {
            StartMainMenu();
        }
    }

    /// <summary>
    /// The cursor is hidden only while locked; lockedCursor keeps the state for other code.
    /// </summary>
    public void SetCursorLocked(bool locked)
    {
        lockedCursor = locked;
        Cursor.visible = !locked;

        if (locked)
        {
            Cursor.lockState = CursorLockMode.Locked;
        }
        else
        {
            Cursor.lockState = CursorLockMode.None;
        }
    }

    /// <summary>
    /// Only one action menu exists at a time; it is built for the entity the local player has
    /// highlighted.
    /// </summary>
    public void EntityActionMenu()
    {
        if (!currentActionMenu)
        {
            GameObject instance = Instantiate(entityActionMenu, UIRect, false);
            EntityActionMenu actionMenu = instance.GetComponent<EntityActionMenu>();
            actionMenu.InitializeEntityActionMenu(manager, manager.clManager.myPlayer.clPlayer.highlightEntity);
            currentActionMenu = actionMenu;
        }
    }

    /// <summary>
    /// The HUD field set here is what the Stat handler updates.
    /// </summary>
    public void StartHUD(ShPlayer player)
    {
        GameObject instance = Instantiate(HUDPrefab, UIRect, false);
        HUD = instance.GetComponent<HUD>();
        HUD.Initialize(player);
    }

    /// <summary>
    /// Any running timer is destroyed before the new one starts, so at most one exists.
    /// </summary>
    public void ShowTimer(float time)
    {
        DestroyTimer();

        GameObject instance = Instantiate(timerPrefab, UIRect, false);
        timer = instance.GetComponent<Timer>();
        timer.Initialize(time);
    }

    public void DestroyTimer()
    {
        if (timer)
        {
            Destroy(timer.gameObject);
            timer = null;
        }
    }

    /// <summary>
    /// The counter is created on the first positive count and destroyed at zero or below; for
    /// example 3 shows it with 3, and a later 0 removes it.
    /// </summary>
    public void UpdateCounter(int count)
    {
        if (count > 0)
        {
            if (counter == null)
            {
                GameObject instance = Instantiate(counterPrefab, UIRect, false);
                counter = instance.GetComponent<Counter>();
            }
            counter.UpdateCount(count);
        }
        else if (counter)
        {
            Destroy(counter.gameObject);
            counter = null;
        }
    }

    /// <summary>
    /// Replaces any open vote panel; the prefab comes from manager.votes at voteIndex, and the ID
    /// is passed to the panel.
    /// </summary>
    public void ShowVoteMenu(byte voteIndex, int ID)
    {
        if (votePanel)
        {
            Destroy(votePanel.gameObject);
            votePanel = null;
        }

        GameObject instance = Instantiate(manager.votes[voteIndex].votePanelPrefab, UIRect, false);

        votePanel = instance.GetComponent<VotePanel>();
        votePanel.Initialize(manager, ID);
    }

    public void ShowTimescaleMenu()
    {
        ShowMenu(timescaleMenu);
    }

    public void ShowEquipmentInventory()
    {
        ShowMenu(equipmentInventoryMenu);
    }

    public void ShowFurnitureInventory()
    {
        ShowMenu(furnitureInventoryMenu);
    }

    public void ShowViewInventory()
    {
        ShowMenu(viewInventoryMenu);
    }

    public void ShowShoppingInventory()
    {
        ShowMenu(shoppingInventoryMenu);
    }

    public void ShowSearchingInventory()
    {
        ShowMenu(searchingInventoryMenu);
    }

    public void ShowSearchedInventory()
    {
        ShowMenu(searchedInventoryMenu);
    }

    public void ShowTradeInventory()
    {
        ShowMenu(tradeInventoryMenu);
    }

    public void ShowATMMenu(int bankBalance)
    {
        // ShowMenu sets currentMenu, so the cast right after finds the new ATM menu and sets its
        // balance.
        ShowMenu(ATMMenu);

        ATMMenu atmMenu = currentMenu as ATMMenu;

        if (atmMenu)
        {
            atmMenu.UpdateBalance(bankBalance);
        }
    }

    public void ShowPlayersMenu()
    {
        ShowMenu(playersMenu);
    }

    public void ShowLoginMenu()
    {
        ShowMenu(loginMenu);
    }

    public void ShowRegisterMenu()
    {
        ShowMenu(registerMenu);
    }

    public void ShowProgressMenu(int limit)
    {
        // The field is named with this. because a local called progressMenu is declared next.
        ShowMenu(this.progressMenu);
        ProgressMenu progressMenu = currentMenu as ProgressMenu;

        if (progressMenu)
        {
            progressMenu.SetLimit(limit);
        }
    }

    public void FailPassword()
    {
        CredentialMenu credentialMenu = currentMenu as CredentialMenu;

        if (credentialMenu)
        {
            credentialMenu.Fail();
        }
    }

    /// <summary>
    /// The typing state is set before ShowMenu, so it is already in place when the chat menu
    /// initializes.
    /// </summary>
    public void ShowChatMenu(TypingState state)
    {
        manager.clManager.myPlayer.clPlayer.typingState = state;
        ShowMenu(chatMenu);
    }

    /// <summary>
    /// Destroys the lowest-index children until at most limit would remain; with 12 children and a
    /// limit of 10 it destroys child 1, then child 0. Destroy is deferred to the end of the frame,
    /// so childCount and indices stay the same during the loop.
    /// </summary>
    void LimitChildren(Transform t, int limit)
    {
        int childrenToDestroy = t.childCount - limit;

        while (childrenToDestroy > 0)
        {
            Destroy(t.GetChild(--childrenToDestroy).gameObject);
        }
    }

    /// <summary>
    /// Adds a rich-text message to the game box, then trims the box to messageLimit.
    /// </summary>
    public void ShowGameMessage(string message)
    {
        GameObject instance = Instantiate(gameMessagePrefab, gameMessageBox, false);
        Message GameMessage = instance.GetComponent<Message>();
        GameMessage.messageText.supportRichText = true;
        GameMessage.messageText.text = message;

        LimitChildren(gameMessageBox, messageLimit);
    }

    /// <summary>
    /// Shares the game message box and limit with ShowGameMessage, but leaves the prefab's
    /// rich-text setting as it is.
    /// </summary>
    public void ShowChatMessage(ShPlayer player, string message)
    {
        GameObject instance = Instantiate(gameMessagePrefab, gameMessageBox, false);
        Message GameMessage = instance.GetComponent<Message>();
        GameMessage.messageText.text = player.username + ": " + message;

        LimitChildren(gameMessageBox, messageLimit);
    }

    public void ShowInventoryMessage(ShItem item, int amount)
    {
        GameObject instance = Instantiate(inventoryMessagePrefab, inventoryMessageBox, false);
        Message GameMessage = instance.GetComponent<Message>();
        
        // Both branches write the same text; only the color differs, green for a gain and red for
        // zero or a loss. An amount of -2 shows "-2" followed by the item name.
        if (amount > 0)
        {
            GameMessage.messageText.text = amount.ToString() + " " + item.itemName;
            GameMessage.messageText.color = Color.green;
        }
        else
        {
            GameMessage.messageText.text = amount.ToString() + " " + item.itemName;
            GameMessage.messageText.color = Color.red;
        }

        LimitChildren(inventoryMessageBox, messageLimit);
    }

    /// <summary>
    /// Adds a legend entry with the sprite and location text; entries here are never trimmed.
    /// </summary>
    public void AddIcon(Sprite sprite, string location)
    {
        GameObject instance = Instantiate(iconPrefab, legendT, false);
        Icon icon = instance.GetComponent<Icon>();
        icon.iconImage.sprite = sprite;
        icon.locationText.text = location;
    }

    public void ShowCrimeMenu(ShPlayer player)
    {
        ShowMenu(crimeMenu, player);
    }

    public void ShowPauseMenu()
    {
        ShowMenu(pauseMenu);
    }

    public void ShowRequestItemsMenu()
    {
        ShowMenu(requestItemsMenu);
    }

    public void ShowRequestsMenu()
    {
        ShowMenu(requestsMenu);
    }

    public void ShowMissionsMenu()
    {
        ShowMenu(missionsMenu);
    }

    public void ShowAdminMenu()
    {
        ShowMenu(adminMenu);
    }

    public void ShowServerInfoMenu(string serverInfo)
    {
        ShowMenu(serverInfoMenu, serverInfo);
    }

    /// <summary>
    /// Refills the open menu only if it is of type T; with no menu, or one of another type, nothing
    /// happens.
    /// </summary>
    public void RefreshListMenu<T> (params object [] args) where T : ListMenu
    {
        if (currentMenu)
        {
            T currentListMenu = currentMenu as T;

            if (currentListMenu)
            {
                currentListMenu.Refill(args);
            }
        }
    }

    /// <summary>
    /// Closes the current menu first so only one is ever current, and frees the cursor on clients
    /// so the menu can be used; args go straight to the menu's Initialize.
    /// </summary>
    public void ShowMenu(GameObject menu, params object[] args)
    {
        CloseCurrentMenu();

        if (manager.isClient)
        {
            SetCursorLocked(false);
        }

        GameObject instance = Instantiate(menu, UIRect, false);
        currentMenu = instance.GetComponent<Menu>();
        currentMenu.Initialize(manager, args);
    }

    /// <summary>
    /// Kept apart from currentMenu, so ShowMenu and CloseCurrentMenu leave it open.
    /// </summary>
    public void ShowFunctionMenu(string text)
    {
        CloseFunctionMenu();
        GameObject instance = Instantiate(functionMenu, UIRect, false);
        currentFunctionMenu = instance.GetComponent<FunctionMenu>();
        currentFunctionMenu.SetText(text);
    }

    public void CloseFunctionMenu()
    {
        if (currentFunctionMenu)
        {
            Destroy(currentFunctionMenu.gameObject);
            currentFunctionMenu = null;
        }
    }

    public void DestroyActionMenu()
    {
        if (currentActionMenu)
        {
            Destroy(currentActionMenu.gameObject);
            currentActionMenu = null;
        }
    }

    /// <summary>
    /// CloseCurrentMenu and DestroyCurrentMenu call different methods on the menu, but both clear
    /// currentMenu.
    /// </summary>
    public void CloseCurrentMenu()
    {
        if (currentMenu)
        {
            currentMenu.CloseMenu();
            currentMenu = null;
        }
    }

    public void DestroyCurrentMenu()
    {
        if (currentMenu)
        {
            currentMenu.DestroyMenu();
            currentMenu = null;
        }
    }

    /// <summary>
    /// Servers skip this; clients lock the cursor only when the window has focus and no menu is
    /// open.
    /// </summary>
    void OnApplicationFocus(bool focusStatus)
    {
        if (manager.isServer)
        {
            return;
        }

        SetCursorLocked(focusStatus && currentMenu == null);
    }

    /// <summary>
    /// Runs forever, once per frame: Cancel closes the open menu or else opens the pause menu, and
    /// the F-keys and screenshot key are checked.
    /// </summary>
    public IEnumerator CheckEventKeys()
    {
        for (; ; )
        {
            if (Input.GetButtonDown("Cancel"))
            {
                if (currentMenu)
                {
                    CloseCurrentMenu();
                }
                else ShowPauseMenu();
            }

            for (KeyCode keyCode = KeyCode.F1; keyCode <= KeyCode.F12; keyCode++)
            {
                if (Input.GetKeyDown(keyCode))
                {
                    // The key is sent as a number from 1 to 12: F1 gives 1 and F12 gives 12.
                    manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.FunctionKey, (byte)(keyCode - KeyCode.F1 + 1));
                }
            }

            if (manager.GetKeyDown(Key.Screenshot))
            {
                StartCoroutine(manager.mainCamera.Screenshot());
            }

            yield return null;
        }
    }
}
