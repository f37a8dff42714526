/*
 * Runs one player on the client. For the own player it reads keys, mouse and microphone each frame
 * and sends choices and pose to the server, while the Cl handlers apply what the server says about
 * any player, own or other. ClEntityData sets isMain and must run before Initialize, which for the
 * own player starts the HUD, the camera and the SendUpdates loop. Update does nothing until
 * clManager.loaded is set, and it reads keys only in play. Each action's test treats this
 * ClPlayer's player as the target and MyPlayer() as the one acting, and most actions send the
 * target's ID.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Client player: the main player's keys, camera and sends to the server, the actions on other
/// players, and what the server tells about any player.
/// </summary>
public class ClPlayer : ClMovable
{
    /// <summary>
    /// The shared player that every handler here reads and sets.
    /// </summary>
    [SerializeField]
    protected ShPlayer player;

    public Animator animator;
    public AudioSource consumableSource;
    public Transform headBone;

    /// <summary>
    /// True only on this client's own player. ClEntityData sets it, and it gates Update, the camera
    /// calls and the sends.
    /// </summary>
    [System.NonSerialized]
    public bool isMain;
    [System.NonSerialized]
    public bool zoom;
    /// <summary>
    /// Any value other than TypingState.None blocks key input in Update.
    /// </summary>
    [System.NonSerialized]
    public TypingState typingState;
    /// <summary>
    /// Keys Item1 to Item4 select these four slots. Initialize fills each with hands, so the key of
    /// an empty slot selects hands.
    /// </summary>
    [System.NonSerialized]
    public ShEquipable[] equipable = new ShEquipable[4];
    /// <summary>
    /// The current Use target kept by UpdateHighlight. It may be this player, which is never
    /// highlighted.
    /// </summary>
    [System.NonSerialized]
    public ShEntity highlightEntity;

    // Reach of the Use key from the eyes.
    private const float useRange = 5f;
    // Distance walked between two footsteps.
    private const float stepLength = 1.6f;

    /// <summary>
    /// Skeleton bones by name, built on the first AssignToActor call and then reused.
    /// </summary>
    private Dictionary<string, Transform> actorBones;
    private AudioSource voiceSource;
    /// <summary>
    /// A looping one-second recording while the voice key is held, and null otherwise.
    /// </summary>
    private AudioClip micClip;
    /// <summary>
    /// The first sample in micClip that has not yet been read.
    /// </summary>
    private int micPosition;
    /// <summary>
    /// One frame of sampleSize samples and its encoded bytes, both reused for every frame.
    /// </summary>
    private float[] voiceSamples;
    private byte[] voiceData;

    /// <summary>
    /// Each Action pairs a name, a test that decides whether it is offered, and the method run when
    /// it is chosen.
    /// </summary>
    public override void RefreshActions()
    {
        base.RefreshActions();
        // Own player, the target when nothing else is in sight
        actions.Add(new Action("Inventory", SelfTest, InventoryAction));
        actions.Add(new Action("Furniture", FurnitureTest, FurnitureAction));
        actions.Add(new Action("Request Item", SelfTest, RequestItemAction));
        actions.Add(new Action("Requests", RequestsTest, RequestsAction));
        actions.Add(new Action("Show Crimes", SelfTest, ShowCrimesAction));
        actions.Add(new Action("Quit Job", QuitJobTest, QuitJobAction));
        // Other players
        actions.Add(new Action("Trade", TradeTest, TradeAction));
        actions.Add(new Action("Hands Up", HandsUpTest, HandsUpAction));
        actions.Add(new Action("Search", SearchTest, SearchAction));
        actions.Add(new Action("Shop", ShopTest, ShopAction));
        actions.Add(new Action("Get Job", GetJobTest, GetJobAction));
        actions.Add(new Action("Restrain", RestrainTest, RestrainAction));
        actions.Add(new Action("Unrestrain", UnrestrainTest, UnrestrainAction));
        actions.Add(new Action("Free", FreeTest, FreeAction));
        actions.Add(new Action("Place In Jail", PoliceHandcuffedTest, PlaceInJailAction));
        actions.Add(new Action("Drug Test", PoliceHandcuffedTest, DrugTestAction));
        actions.Add(new Action("Embark", EmbarkTest, EmbarkAction));
        actions.Add(new Action("Disembark", DisembarkTest, DisembarkAction));
        // Uses the same send as Show Crimes, so the server receives this target's ID and not the
        // own one.
        actions.Add(new Action("View Crimes", ViewCrimesTest, ShowCrimesAction));
        actions.Add(new Action("Invite", InviteTest, InviteAction));
        actions.Add(new Action("Kick Out", KickOutTest, KickOutAction));
        // Both answer the request this target made, which RequestTest finds in the own player's
        // requests.
        actions.Add(new Action("Accept Request", RequestTest, AcceptRequestAction));
        actions.Add(new Action("Deny Request", RequestTest, DenyRequestAction));
        actions.Add(new Action("Deliver Item", DeliverTest, DeliverItemAction));
    }

    /// <summary>
    /// isMain must already be set by ClEntityData, or all of the own player's setup below is
    /// skipped.
    /// </summary>
    public override void Initialize()
    {
        base.Initialize();

        for (int i = 0; i < equipable.Length; ++i)
        {
            equipable[i] = player.manager.hands;
        }

        // The own player comes last in the load. It is spawned whole, as on the server, and
        // simulated here.
        if (isMain)
        {
            player.RestoreStats();
            RealPhysicsActive(true);
            MainCamera mainCamera = player.manager.mainCamera;
            mainCamera.SetToPlayer(player);
            clManager.StartHUD(player);
            // SetToPlayer comes before SetCamera, so the current camera mode is applied to this
            // player.
            mainCamera.SetCamera(mainCamera.cameraMode);
            // Setting loaded lets Update run from the next frame.
            clManager.loaded = true;

            // Closes the loading menu if it is still open.
            if (clManager.currentMenu is ProgressMenu)
            {
                clManager.DestroyCurrentMenu();
            }

            clManager.StartCoroutine(clManager.CheckEventKeys());
            // Runs on this component, so Unity stops it if this object is disabled or destroyed.
            StartCoroutine(SendUpdates());
        }
    }

    /// <summary>
    /// After the entity data: whether this is the own player, then the username.
    /// </summary>
    public override void ClEntityData(NetworkReader reader)
    {
        // Base data comes first, and the reads must follow the order the server wrote them.
        base.ClEntityData(reader);
        isMain = reader.ReadBoolean();
        player.username = reader.ReadString();

        // Stored on clManager so that MyPlayer() and every action test can find the own player.
        if (isMain)
        {
            clManager.myPlayer = player;
            clManager.myID = player.ID;
        }
    }

    /// <summary>
    /// After the movable's data: the stance and the item in hand.
    /// </summary>
    public override void ClActivateEntity(NetworkReader reader)
    {
        base.ClActivateEntity(reader);
        // After the base data comes one stance byte, then the equipable index as an Int32.
        ClSetStance(reader.ReadByte());

        int index = reader.ReadInt32();
        // ClSetEquipable is called only on a change, because it also resets the grip animation and
        // cancels zoom.
        if (player.curEquipable.index != index)
        {
            ClSetEquipable(index);
        }
    }

    #region Main player

    private void Update()
    {
        // Other players, and the own player before loading ends, take no input.
        if (!isMain || !clManager.loaded)
        {
            return;
        }

        MainCamera mainCamera = player.manager.mainCamera;
        // Mouse input is read before the highlight ray is cast from originT.
        mainCamera.GetMouseInput();
        UpdateHighlight();

        // Keys act only in play, not while typing or on an open menu.
        bool inPlay = typingState == TypingState.None && clManager.lockedCursor;
        // The movable the own player steers, which may be a driven vehicle. It tests false when
        // there is none.
        ShMovable controlled = player.ActiveControlled();

        if (controlled)
        {
            if (inPlay && player.IsCapable())
            {
                controlled.clMovable.UpdateInputs();
            }
            else
            {
                // Out of play or when not capable, the inputs are stopped so the movable does not
                // keep its last input.
                controlled.StopInputs();
            }
        }

        // Called every frame, and false when out of play or when the key is up, which ends any
        // recording.
        UpdateVoice(inPlay && player.manager.GetKeyDown(Key.VoiceChat));
        mainCamera.HandleCamera();

        if (inPlay)
        {
            UpdateKeys();
        }
    }

    /// <summary>
    /// The entity in view within useRange of the eyes. With nothing in sight the target is the
    /// transport ridden, else the own player, so its own actions show.
    /// </summary>
    private void UpdateHighlight()
    {
        // The default when the ray finds no entity: the transport ridden, or else this player.
        ShEntity target = player.curTransport ? (ShEntity)player.curTransport : player;
        RaycastHit hit;

        // A dead player casts no ray and keeps the default target.
        if (!player.IsDead() && Physics.Raycast(player.originT.position, player.originT.forward, out hit, useRange, MaskIndex.hitscanMask))
        {
            // Searching the parents lets a hit on any child collider count for its entity.
            ShEntity hitEntity = hit.collider.GetComponentInParent<ShEntity>();
            if (hitEntity)
            {
                target = hitEntity;
            }
        }

        // Highlights change only when the target changes. Example: from a car, looking at another
        // player highlights them; looking away removes that highlight and highlights the car
        // again.
        if (target != highlightEntity)
        {
            // This player is never highlighted, so it is never unhighlighted either.
            if (highlightEntity && highlightEntity != player)
            {
                highlightEntity.clEntity.HighlightEntity(false);
            }
            highlightEntity = target;
            if (target != player)
            {
                target.clEntity.HighlightEntity(true);
            }
        }
    }

    private void UpdateKeys()
    {
        ShManager manager = player.manager;

        // The server answers with the jump's force.
        if (manager.GetKeyDown(Key.Jump) && player.IsCapable() && !player.curTransport)
        {
            clManager.SendToServer(Channel.Reliable, (byte)Packets.Jump);
        }

        // Crouch is held: the stance follows the key.
        bool crouch = manager.GetKeyDown(Key.Crouch);
        // Sent only when the stance can be set, the player is on foot and the stance differs from
        // the key. It is applied locally before sending. Example: key down while standing gives
        // Crouch; key up while crouched gives Stand.
        if (player.stance.setable && !player.curTransport && crouch != (player.stance.index == StanceIndex.Crouch))
        {
            byte stance = crouch ? StanceIndex.Crouch : StanceIndex.Stand;
            ClSetStance(stance);
            clManager.SendToServer(Channel.Reliable, (byte)Packets.Stance, stance);
        }

        // Key.Item1 + i relies on the four item keys following each other in Key.
        for (int i = 0; i < equipable.Length; ++i)
        {
            if (manager.GetKeyDown(Key.Item1 + i))
            {
                TrySetEquipable(equipable[i]);
            }
        }
        if (manager.GetKeyDown(Key.Hands))
        {
            TrySetEquipable(manager.hands);
        }
        if (manager.GetKeyDown(Key.Surrender))
        {
            TrySetEquipable(manager.surrender);
        }

        if (manager.GetKeyDown(Key.Reload))
        {
            // Reload is asked for only when the held item is a gun whose CanReload is true.
            ShGun gun = player.curEquipable as ShGun;
            if (gun && gun.CanReload())
            {
                clManager.SendToServer(Channel.Reliable, (byte)Packets.Reload);
            }
        }

        if (manager.GetKeyDown(Key.CycleCamera))
        {
            manager.mainCamera.CycleCamera();
        }
        if (manager.GetKeyDown(Key.Map))
        {
            clManager.legendT.gameObject.SetActive(!clManager.legendT.gameObject.activeSelf);
        }

        // StartZoom runs on every change of the zoom key, both when it turns on and when it turns
        // off.
        bool newZoom = manager.GetKeyDown(Key.Zoom);
        if (newZoom != zoom)
        {
            zoom = newZoom;
            player.curEquipable.clEquipable.StartZoom();
        }

        // Fire() runs locally first, and the packet is sent only when it returns true.
        if (manager.GetKeyDown(Key.Fire) && player.Fire())
        {
            clManager.SendToServer(Channel.Reliable, (byte)Packets.Fire);
        }

        // Each of these opens a menu, which ends play until it closes.
        if (manager.GetKeyDown(Key.Use))
        {
            // The else chain opens at most one menu per frame, and Use takes precedence.
            clManager.EntityActionMenu();
        }
        else if (manager.GetKeyDown(Key.GlobalChat))
        {
            clManager.ShowChatMenu(TypingState.Global);
        }
        else if (manager.GetKeyDown(Key.LocalChat))
        {
            clManager.ShowChatMenu(TypingState.Local);
        }
        else if (manager.GetKeyDown(Key.MissonMenu))
        {
            clManager.ShowPlayersMenu();
        }
    }

    /// <summary>
    /// Nothing changes locally here, because the held item swaps only when ClSetEquipable runs.
    /// Choosing the item already held sends nothing.
    /// </summary>
    private void TrySetEquipable(ShEquipable item)
    {
        if (item.index != player.curEquipable.index)
        {
            clManager.SendToServer(Channel.Reliable, (byte)Packets.TrySetEquipable, item.index);
        }
    }

    /// <summary>
    /// While the key is held the microphone records; each full frame of sampleSize samples is
    /// encoded and sent. The one-second loop holds a whole number of frames.
    /// </summary>
    private void UpdateVoice(bool talking)
    {
        if (talking)
        {
            int sampleSize = clManager.sampleSize;
            if (!micClip)
            {
                // Default device, looping, one second long at transmitFrequency, so
                // micClip.samples equals transmitFrequency.
                micClip = Microphone.Start(null, true, 1, clManager.transmitFrequency);
                micPosition = 0;
                voiceSamples = new float[sampleSize];
                voiceData = new byte[sampleSize];
            }

            int position = Microphone.GetPosition(null);
            // Counts the samples recorded since micPosition, across the wrap at the clip's end.
            // Example: with a 1000-sample clip and frames of 100, micPosition 950 and position 120
            // give (120 - 950 + 1000) % 1000 = 170, so one frame is read and micPosition becomes
            // 50.
            while ((position - micPosition + micClip.samples) % micClip.samples >= sampleSize)
            {
                micClip.GetData(voiceSamples, micPosition);
                micPosition = (micPosition + sampleSize) % micClip.samples;
                // Compress returns the encoded length, and zero or less sends nothing.
                int length = clManager.Compress(voiceSamples, ref voiceData);
                if (length > 0)
                {
                    // Unreliable channel, so a lost frame is skipped and not resent.
                    clManager.SendToServer(Channel.Unreliable, (byte)Packets.VoiceChat, new SizedArray(voiceData, length));
                }
            }
        }
        else if (micClip)
        {
            // Releasing the key ends the recording; the next press starts a new clip and resets
            // micPosition to 0.
            Microphone.End(null);
            micClip = null;
        }
    }

    /// <summary>
    /// The own pose goes to the server at the physical send rate: the vehicle when driving, the
    /// view when riding, else the body.
    /// </summary>
    private IEnumerator SendUpdates()
    {
        // One delay object is reused. Example: a sendRate of 10 sends every 0.1 s.
        WaitForSeconds delay = new WaitForSeconds(1f / ShPhysical.sendRate);

        while (true)
        {
            yield return delay;

            // A driver sends the vehicle's pose and the view rotation, a rider sends only the
            // view, and a player on foot sends the body pose and the view.
            if (player.IsDriving())
            {
                ShTransport transport = player.curTransport;
                clManager.SendToServer(Channel.Unreliable, (byte)Packets.UpdateTransport, transport.GetPosition(), transport.GetRotation());
                clManager.SendToServer(Channel.Unreliable, (byte)Packets.UpdateRotation, player.GetRotationT().rotation);
            }
            else if (player.curTransport)
            {
                clManager.SendToServer(Channel.Unreliable, (byte)Packets.UpdateRotation, player.GetRotationT().rotation);
            }
            else
            {
                clManager.SendToServer(Channel.Unreliable, (byte)Packets.UpdatePlayer, player.GetPosition(), player.GetRotation());
                // The view's pitch too: the server aims what the player uses from it.
                clManager.SendToServer(Channel.Unreliable, (byte)Packets.UpdateRotation, player.GetRotationT().rotation);
            }
        }
    }

    #endregion

    #region Looks

    /// <summary>
    /// In first person the held item draws on the first person camera.
    /// </summary>
    public void SetLayer(bool firstPerson)
    {
        // Items without renderers are left as they are.
        if (player.curEquipable && player.curEquipable.renderers != null)
        {
            player.curEquipable.clItem.SetLayer(firstPerson ? LayerIndex.firstPersonLayer : LayerIndex.defaultLayer);
        }
    }

    /// <summary>
    /// Binds a worn mesh to this player's skeleton, bone by bone by name.
    /// </summary>
    public void AssignToActor(SkinnedMeshRenderer skinnedMesh)
    {
        // Built once from every Transform under the animator; when bone names repeat, the last one
        // found is kept.
        if (actorBones == null)
        {
            actorBones = new Dictionary<string, Transform>();
            foreach (Transform bone in animator.GetComponentsInChildren<Transform>())
            {
                actorBones[bone.name] = bone;
            }
        }

        // Unity's bones property returns a copy, so the remapped array is assigned back below. A
        // bone name missing from the skeleton throws KeyNotFoundException.
        Transform[] bones = skinnedMesh.bones;
        for (int i = 0; i < bones.Length; ++i)
        {
            bones[i] = actorBones[bones[i].name];
        }
        skinnedMesh.bones = bones;
        skinnedMesh.rootBone = actorBones[skinnedMesh.rootBone.name];
    }

    /// <summary>
    /// Sets the item that an item key selects; slot must be 0 to 3.
    /// </summary>
    public void ChangeEquipment(int slot, ShEquipable item)
    {
        equipable[slot] = item;
    }

    /// <summary>
    /// Only asks the server, and the worn item is not changed here.
    /// </summary>
    public void SendWearable(int index)
    {
        clManager.SendToServer(Channel.Reliable, (byte)Packets.SetWearable, index);
    }

    public override void PlayHitEffect(RaycastHit hit)
    {
        player.manager.bloodBuffer.Execute(hit, player.GetParent());
    }

    /// <summary>
    /// Walk animation speed and footsteps on foot.
    /// </summary>
    public override IEnumerator MoveEffects()
    {
        // Horizontal distance walked since the last footstep.
        float walked = 0f;

        while (true)
        {
            // Runs once per frame for as long as the coroutine lasts.
            yield return null;

            Vector3 velocity = player.positionRB.velocity;
            // Vertical speed is left out, so falling drives neither the animation nor the steps.
            float speed = new Vector2(velocity.x, velocity.z).magnitude;
            animator.SetFloat("speed", speed);

            // Steps are counted only on foot, alive and in a functional stance; otherwise walked
            // is kept as it was.
            if (!player.curTransport && player.stance.functional && !player.IsDead())
            {
                walked += speed * Time.deltaTime;
                // Example: at 4 units per second, walked passes 1.6 after about 0.4 s and restarts
                // at zero, dropping the overshoot.
                if (walked > stepLength)
                {
                    walked = 0f;
                    AudioClip[] clips = clManager.footstepClips;
                    // The int Random.Range excludes its upper bound, so every clip can be picked;
                    // an empty array would throw.
                    collisionSource.clip = clips[Random.Range(0, clips.Length)];
                    collisionSource.volume = 1f;
                    collisionSource.Play();
                }
            }
        }
    }

    /// <summary>
    /// A paramedic's map marks knocked out players until the job changes.
    /// </summary>
    public IEnumerator UpdateInjured()
    {
        // Ends by itself once the job is no longer Paramedic, and removes its markers as it ends.
        return MarkEntities(JobIndex.Paramedic, Color.white, IsInjured);
    }

    /// <summary>
    /// A firefighter's map marks fires until the job changes.
    /// </summary>
    public IEnumerator UpdateFires()
    {
        return MarkEntities(JobIndex.Firefighter, Color.red, IsFire);
    }

    /// <summary>
    /// Only other players who are knocked out; the own player is never marked.
    /// </summary>
    private bool IsInjured(ShEntity entity)
    {
        ShPlayer other = entity as ShPlayer;
        return other && other != player && other.GetStance() == StanceIndex.KnockedOut;
    }

    private bool IsFire(ShEntity entity)
    {
        return entity.CompareTag(player.manager.fireTag);
    }

    /// <summary>
    /// Every second, it removes the markers of listed entities that no longer match, then calls
    /// StartMapMarker on every matching entity in manager.entities and lists it again. The job is
    /// checked before each pass, so a job change ends the loop within a second and the last markers
    /// are removed.
    /// </summary>
    private IEnumerator MarkEntities(byte jobIndex, Color color, System.Func<ShEntity, bool> marked)
    {
        WaitForSeconds delay = new WaitForSeconds(1f);
        List<ShEntity> markedEntities = new List<ShEntity>();

        while (player.job.jobIndex == jobIndex)
        {
            foreach (ShEntity entity in markedEntities)
            {
                // Destroyed entities test false and are skipped.
                if (entity && !marked(entity))
                {
                    entity.clEntity.DestroyMapMarker();
                }
            }
            markedEntities.Clear();

            foreach (ShEntity entity in player.manager.entities)
            {
                if (marked(entity))
                {
                    entity.clEntity.StartMapMarker(color);
                    markedEntities.Add(entity);
                }
            }

            yield return delay;
        }

        foreach (ShEntity entity in markedEntities)
        {
            if (entity)
            {
                entity.clEntity.DestroyMapMarker();
            }
        }
    }

    #endregion

    #region Handlers

    public void ClJump()
    {
        animator.SetTrigger("jump");
    }

    public void ClSetStance(byte stance)
    {
        // The stance byte indexes manager.stances, and the eyes move to that stance's offset.
        player.stance = player.manager.stances[stance];
        player.originT.localPosition = player.stance.offset;
        animator.SetInteger("stance", stance);

        if (isMain)
        {
            player.manager.mainCamera.ResetCamera();
        }
    }

    public void ClVoiceChat(byte[] data)
    {
        float[] samples = new float[clManager.sampleSize];
        int length = clManager.Decompress(data, ref samples);

        // Nothing plays when decoding gives no samples.
        if (length > 0)
        {
            if (!voiceSource)
            {
                // One AudioSource per speaking player, added on the first voice packet.
                voiceSource = gameObject.AddComponent<AudioSource>();
            }
            // A mono clip of exactly length samples at transmitFrequency; each new packet replaces
            // the clip that is playing.
            AudioClip clip = AudioClip.Create("Voice", length, 1, clManager.transmitFrequency, false);
            clip.SetData(samples, 0);
            voiceSource.clip = clip;
            voiceSource.Play();
        }
    }

    public void ClEnterTransport(int transportID, byte seat)
    {
        ShTransport transport = player.manager.FindByID<ShTransport>(transportID);
        // The seat indexes riders, and the transport must already be known by its ID.
        transport.riders[seat] = player;
        player.curTransport = transport;
        ClSetStance(StanceIndex.Sit);

        if (isMain)
        {
            // Clears the own inputs so walking input does not carry into the seat.
            player.ResetInputs();
            // The driver simulates the vehicle here.
            transport.clTransport.RealPhysicsActive(seat == Seat.Driver);
            // Applies the current camera mode again for the new seat.
            player.manager.mainCamera.SetCamera(player.manager.mainCamera.cameraMode);
        }
    }

    public void ClExitTransport()
    {
        ShTransport transport = player.curTransport;

        // A rider seated before this client saw it is known only to its transport's riders.
        foreach (ShEntity entity in clManager.localEntities)
        {
            // Used only when curTransport is unset, and the first transport found with this player
            // among its riders is kept.
            ShTransport local = entity as ShTransport;
            if (!transport && local && System.Array.IndexOf(local.riders, player) >= 0)
            {
                transport = local;
            }
        }

        // The seat is found by position in riders and then freed.
        int seat = System.Array.IndexOf(transport.riders, player);
        transport.riders[seat] = null;
        player.curTransport = null;
        ClSetStance(StanceIndex.Stand);

        if (isMain)
        {
            // When the driver leaves, the vehicle's inputs are reset and its local physics is
            // turned off.
            if (seat == Seat.Driver)
            {
                transport.ResetInputs();
                transport.clTransport.RealPhysicsActive(false);
            }
            player.manager.mainCamera.SetCamera(player.manager.mainCamera.cameraMode);
        }
    }

    public void ClFinishTrade(bool success)
    {
        clManager.ShowGameMessage(success ? "Trade Complete" : "Trade Canceled");
        clManager.DestroyCurrentMenu();
    }

    public void ClSetJob(byte jobIndex)
    {
        // jobIndex indexes this player's own jobs array.
        player.job = player.jobs[jobIndex];

        if (isMain)
        {
            // Only the own player runs the client job setup, but every player's change refreshes
            // the PlayersMenu list.
            player.job.SetJobClient();
        }

        clManager.RefreshListMenu<PlayersMenu>(player);
    }

    public void ClUnlockButtons(bool confirmed)
    {
        // These trade handlers act only when a TradeMenu is the open menu, and are ignored
        // otherwise.
        TradeMenu tradeMenu = clManager.currentMenu as TradeMenu;

        if (tradeMenu)
        {
            tradeMenu.UnlockButtons(confirmed);
        }
    }

    public void ClLockButtons()
    {
        TradeMenu tradeMenu = clManager.currentMenu as TradeMenu;

        if (tradeMenu)
        {
            tradeMenu.LockButtons();
        }
    }

    /// <summary>
    /// Sets the other side of an inventory menu and its items as the server sent them.
    /// </summary>
    private void SetOtherEntity(int otherID, byte[] items)
    {
        // The items arrive as bytes and are read into the other entity, which the inventory menus
        // then show.
        player.otherEntity = player.manager.FindByID(otherID);
        player.otherEntity.DeserializeMyItems(items);
    }

    public void ClSearching(int otherID, byte[] items)
    {
        SetOtherEntity(otherID, items);
        clManager.ShowSearchingInventory();
    }

    public void ClShopping(int otherID, byte[] items)
    {
        SetOtherEntity(otherID, items);
        // shown at what the server charges for one at this stock
        foreach (ShInventoryItem invItem in player.otherEntity.myItems.Values)
        {
            invItem.currentValue = invItem.item.GetValue(invItem.count, true);
        }
        clManager.ShowShoppingInventory();
    }

    public void ClView(int otherID, byte[] items)
    {
        SetOtherEntity(otherID, items);
        clManager.ShowViewInventory();
    }

    public void ClSetEquipable(int index)
    {
        // The grip animation follows the new item, and the own player's zoom is cancelled.
        player.SetEquipable(index);
        animator.SetInteger("grip", (int)player.curEquipable.grip);

        if (isMain)
        {
            player.manager.mainCamera.CancelZoom();
        }
    }

    public void ClShowSearchedInventory()
    {
        clManager.ShowSearchedInventory();
    }

    public void ClShowTradeInventory(int otherID)
    {
        // The trade partner is looked up as a player.
        player.otherEntity = player.manager.FindByID<ShPlayer>(otherID);
        clManager.ShowTradeInventory();
    }

    /// <summary>
    /// What the open shop would pay for one of the item.
    /// </summary>
    public void ClUpdateShopValue(int index, int value)
    {
        // index is looked up in manager as an ShItem to name the item in the message.
        clManager.ShowGameMessage(player.manager.GetEntity<ShItem>(index).itemName + " sells for $" + value);
    }

    public void ClSendToJail(float time)
    {
        clManager.ShowGameMessage("Sent to jail");
        clManager.ShowTimer(time);
    }

    public void ClShowATMMenu(int bankBalance)
    {
        clManager.ShowATMMenu(bankBalance);
    }

    public void ClLocalChatMessage(string message)
    {
        clManager.ShowChatMessage(player, message);
    }

    public void ClApartmentOwner(int apartmentID, byte placeIndex)
    {
        player.ownedApartment = player.manager.FindByID<ShApartment>(apartmentID);
        player.ownedPlace = player.manager.places[placeIndex];
    }

    #endregion

    #region Actions

    /// <summary>
    /// The player acting in every test below, while this ClPlayer's player is the target.
    /// </summary>
    private ShPlayer MyPlayer()
    {
        return clManager.myPlayer;
    }

    /// <summary>
    /// True only on the own player's ClPlayer, which means the player is targeting itself.
    /// </summary>
    private bool SelfTest()
    {
        return player == MyPlayer();
    }

    private bool OtherTest()
    {
        // Actions on others need a target that is alive.
        return player != MyPlayer() && !player.IsDead();
    }

    // The own player is free to act on another.
    private bool FreeOtherTest()
    {
        // Also requires the own player to be capable and not handcuffed.
        return OtherTest() && MyPlayer().IsCapable() && !MyPlayer().IsHandcuffed();
    }

    private void SendTargetID(Packets packet)
    {
        // Most actions send only the target's ID on the reliable channel.
        clManager.SendToServer(Channel.Reliable, (byte)packet, player.ID);
    }

    private bool FurnitureTest()
    {
        return SelfTest() && player.InApartment();
    }

    private void FurnitureAction()
    {
        clManager.ShowFurnitureInventory();
    }

    private void InventoryAction()
    {
        clManager.ShowEquipmentInventory();
    }

    private void RequestItemAction()
    {
        clManager.ShowRequestItemsMenu();
    }

    private bool RequestsTest()
    {
        return SelfTest() && player.requests.Count > 0;
    }

    private void RequestsAction()
    {
        clManager.ShowRequestsMenu();
    }

    private void ShowCrimesAction()
    {
        SendTargetID(Packets.ShowCrimes);
    }

    private bool QuitJobTest()
    {
        // Offered unless the job is Citizen or the player is a prisoner.
        return SelfTest() && player.job.jobIndex != JobIndex.Citizen && !player.IsPrisoner();
    }

    private void QuitJobAction()
    {
        SendTargetID(Packets.QuitJob);
    }

    private bool TradeTest()
    {
        // Both sides must be capable and free of handcuffs.
        return FreeOtherTest() && player.IsCapable() && !player.IsHandcuffed();
    }

    private void TradeAction()
    {
        SendTargetID(Packets.TradeRequest);
    }

    private bool HandsUpTest()
    {
        // Offered only while the own player holds a gun.
        return FreeOtherTest() && MyPlayer().curEquipable is ShGun;
    }

    private void HandsUpAction()
    {
        SendTargetID(Packets.HandsUp);
    }

    private bool SearchTest()
    {
        // The same test as Unrestrain, so Search and Unrestrain are offered together.
        return FreeOtherTest() && player.IsRestrained();
    }

    private void SearchAction()
    {
        SendTargetID(Packets.Search);
    }

    private bool ShopTest()
    {
        return FreeOtherTest() && player.playerType == PlayerType.Merchant && player.IsCapable();
    }

    private void ShopAction()
    {
        SendTargetID(Packets.Shop);
    }

    private bool GetJobTest()
    {
        return FreeOtherTest() && player.playerType == PlayerType.Boss && MyPlayer().job.jobIndex != player.job.jobIndex && !MyPlayer().IsPrisoner();
    }

    private void GetJobAction()
    {
        SendTargetID(Packets.GetJob);
    }

    private bool RestrainTest()
    {
        // The target must hold the surrender item, the one that Key.Surrender selects.
        return FreeOtherTest() && player.curEquipable.index == player.manager.surrender.index;
    }

    private void RestrainAction()
    {
        SendTargetID(Packets.Restrain);
    }

    private bool UnrestrainTest()
    {
        return FreeOtherTest() && player.IsRestrained();
    }

    private void UnrestrainAction()
    {
        SendTargetID(Packets.Unrestrain);
    }

    private bool FreeTest()
    {
        return FreeOtherTest() && player.IsHandcuffed();
    }

    private void FreeAction()
    {
        SendTargetID(Packets.Free);
    }

    private bool PoliceHandcuffedTest()
    {
        // Police only, with a handcuffed target; this test does not check whether the own player
        // is capable.
        return OtherTest() && MyPlayer().IsPolice() && player.IsHandcuffed();
    }

    private void PlaceInJailAction()
    {
        SendTargetID(Packets.PlaceInJail);
    }

    private void DrugTestAction()
    {
        SendTargetID(Packets.DrugTest);
    }

    // A restrained player is put into the vehicle the own player sits in.
    private bool EmbarkTest()
    {
        // Needs the own player in a transport and the target restrained and on foot; the action
        // sends both IDs.
        return OtherTest() && player.IsRestrained() && !player.curTransport && MyPlayer().curTransport;
    }

    private void EmbarkAction()
    {
        clManager.SendToServer(Channel.Reliable, (byte)Packets.Embark, player.ID, MyPlayer().curTransport.ID);
    }

    private bool DisembarkTest()
    {
        return OtherTest() && player.IsRestrained() && player.curTransport;
    }

    private void DisembarkAction()
    {
        SendTargetID(Packets.Disembark);
    }

    private bool ViewCrimesTest()
    {
        return OtherTest() && MyPlayer().IsPolice();
    }

    private bool InviteTest()
    {
        // Exactly one of Invite and Kick Out is offered, depending on whether the target is in the
        // owned place.
        return OtherTest() && MyPlayer().ownedApartment && player.GetPlace() != MyPlayer().ownedPlace;
    }

    private void InviteAction()
    {
        SendTargetID(Packets.Invite);
    }

    private bool KickOutTest()
    {
        return OtherTest() && MyPlayer().ownedApartment && player.GetPlace() == MyPlayer().ownedPlace;
    }

    private void KickOutAction()
    {
        SendTargetID(Packets.KickOut);
    }

    private bool RequestTest()
    {
        // requests is keyed by the player who made the request.
        return OtherTest() && MyPlayer().requests.ContainsKey(player);
    }

    private void AcceptRequestAction()
    {
        SendTargetID(Packets.AcceptRequest);
    }

    private void DenyRequestAction()
    {
        SendTargetID(Packets.DenyRequest);
    }

    private bool DeliverTest()
    {
        RequestItem requestItem;
        // Offered only when the own player holds the item that was requested.
        return OtherTest() && MyPlayer().requests.TryGetValue(player, out requestItem) && MyPlayer().HasItem(requestItem.item.index);
    }

    private void DeliverItemAction()
    {
        SendTargetID(Packets.DeliverItem);
    }

    #endregion
}
