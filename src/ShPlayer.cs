using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shared player state seen by both server and client: job, stance, items in hand and worn,
/// crimes, trade and requests.
/// </summary>
public class ShPlayer : ShMovable
{
    public SvPlayer svPlayer;
    public ClPlayer clPlayer;

    /// <summary>
    /// The view: eye position, pitch and the yaw the body turns to.
    /// </summary>
    public Transform originT;
    public PlayerType playerType;
    /// <summary>
    /// Indexed by WearableType: what a new character may wear.
    /// </summary>
    public WearableOptions[] wearableOptions;
    /// <summary>
    /// Indexed by EffectIndex.
    /// </summary>
    public PlayerEffect[] effects = { new PlayerEffect(30f), new PlayerEffect(5f) };
    public float weightLimit = 50f;
    public float switchTime = 0.5f;

    [System.NonSerialized]
    public string username;
    [System.NonSerialized]
    public bool admin;
    [System.NonSerialized]
    public Job job;
    /// <summary>
    /// One per manager.jobInfo entry, indexed by JobIndex.
    /// </summary>
    [System.NonSerialized]
    public Job[] jobs;
    [System.NonSerialized]
    public StanceType stance;
    [System.NonSerialized]
    public int currentEffect;
    [System.NonSerialized]
    public int wantedLevel;
    [System.NonSerialized]
    public float wantedNormalized;
    [System.NonSerialized]
    public float armorLevel;
    [System.NonSerialized]
    public float weight;
    [System.NonSerialized]
    public ShEquipable curEquipable;
    /// <summary>
    /// Indexed by WearableType; an empty slot is null.
    /// </summary>
    [System.NonSerialized]
    public ShWearable[] curWearables = new ShWearable[System.Enum.GetValues(typeof(WearableType)).Length];
    [System.NonSerialized]
    public bool switching;
    [System.NonSerialized]
    public ShEntity otherEntity;
    [System.NonSerialized]
    public bool lockedTrade;
    [System.NonSerialized]
    public List<ShOffense> offenses = new List<ShOffense>();
    /// <summary>
    /// Requesting player to the item asked for.
    /// </summary>
    [System.NonSerialized]
    public Dictionary<ShPlayer, RequestItem> requests = new Dictionary<ShPlayer, RequestItem>();
    [System.NonSerialized]
    public ShTransport curTransport;
    [System.NonSerialized]
    public List<ShTransport> ownedTransports = new List<ShTransport>();
    [System.NonSerialized]
    public ShApartment ownedApartment;
    [System.NonSerialized]
    public Place ownedPlace;

    private float switchEndTime;

    // Each wanted star stands for this much jail time, up to maxWantedLevel stars.
    private const float wantedJailtime = 60f;
    private const int maxWantedLevel = 5;

    protected override void PreInitialize(int id, ShManager manager)
    {
        base.PreInitialize(id, manager);

        jobs = new Job[manager.jobInfo.Length];
        for (byte i = 0; i < jobs.Length; i++)
        {
            jobs[i] = NewJob(i);
            jobs[i].Initialize(this, manager.jobInfo[i], i);
        }
        job = jobs[JobIndex.Citizen];
        stance = manager.stances[StanceIndex.Stand];
    }

    /// <summary>
    /// A JobIndex with no class of its own gets the plain Job.
    /// </summary>
    private static Job NewJob(byte jobIndex)
    {
        switch (jobIndex)
        {
            case JobIndex.Citizen:
                return new Citizen();
            case JobIndex.Criminal:
                return new Criminal();
            case JobIndex.Prisoner:
                return new Prisoner();
            case JobIndex.Police:
                return new Police();
            case JobIndex.Paramedic:
                return new Paramedic();
            case JobIndex.Firefighter:
                return new Firefighter();
            case JobIndex.Mayor:
                return new Mayor();
            default:
                return new Job();
        }
    }

    /// <summary>
    /// A player holds hands until told otherwise, so the entity data can name the item in hand.
    /// The own client's player is never activated by the server's sectors, so it spawns where it
    /// stands.
    /// </summary>
    public override void Initialize()
    {
        if (!curEquipable)
        {
            SetEquipable(manager.hands.index);
        }
        base.Initialize();

        if (IsClientMain())
        {
            Spawn(GetPosition(), GetRotation(), GetParent());
        }
    }

    public override byte GetStance()
    {
        return stance.index;
    }

    public override float GetSpeedLimit(byte mode)
    {
        float top = maxSpeed * stance.input;

        if (curEquipable)
        {
            top *= curEquipable.moveSpeed;
        }

        if (mode == MoveMode.Slow)
        {
            top *= slowInput;
        }
        else if (mode == MoveMode.Fast)
        {
            top *= fastInput;
        }

        return top;
    }

    /// <summary>
    /// A rider stays on its seat. On foot the view's yaw turns the body and the input walks it:
    /// x forward, z to the left.
    /// </summary>
    protected override void Move()
    {
        if (curTransport)
        {
            int seat = System.Array.IndexOf(curTransport.riders, this);
            if (seat >= 0)
            {
                Transform seatT = curTransport.seats[seat];
                mainT.SetPositionAndRotation(seatT.position, seatT.rotation);
                positionRB.velocity = Vector3.zero;
            }
        }
        else if (IsPhysical() && IsCapable())
        {
            Vector3 view = originT.localEulerAngles;
            if (view.y != 0f)
            {
                mainT.rotation = mainT.rotation * Quaternion.Euler(0f, view.y, 0f);
                originT.localEulerAngles = new Vector3(view.x, 0f, 0f);
            }

            Vector3 walk = mainT.TransformDirection(Vector3.ClampMagnitude(new Vector3(-input.z, 0f, input.x), 1f) * GetSpeedLimit(mode));
            positionRB.velocity = new Vector3(walk.x, positionRB.velocity.y, walk.z);
        }

        base.Move();
    }

    public override ShPlayer ActiveController()
    {
        return this;
    }

    /// <summary>
    /// The transport when riding, else the player.
    /// </summary>
    public override ShMovable ActiveMovable()
    {
        if (curTransport)
        {
            return curTransport;
        }
        return this;
    }

    /// <summary>
    /// What this player's inputs move: the transport it drives, itself on foot, nothing as a
    /// passenger.
    /// </summary>
    public ShMovable ActiveControlled()
    {
        if (curTransport)
        {
            return IsDriving() ? curTransport : null;
        }
        return this;
    }

    public Transform GetRotationT()
    {
        return originT;
    }

    public override Vector3 GetOrigin()
    {
        return originT.position;
    }

    /// <summary>
    /// The own client shows only the place its player is in.
    /// </summary>
    public override void SetParent(Transform placeT)
    {
        Transform oldT = GetParent();
        bool change = IsClientMain() && oldT != placeT;

        // The new place shows first: moved into a hidden one, the player would stop its coroutines.
        if (change)
        {
            placeT.gameObject.SetActive(true);
        }

        base.SetParent(placeT);

        if (change && oldT)
        {
            oldT.gameObject.SetActive(false);
        }
    }

    #region Tests

    public bool IsClientMain()
    {
        return manager.isClient && manager.clManager.myPlayer == this;
    }

    /// <summary>
    /// Server only: a player with a connection, not an AI.
    /// </summary>
    public bool IsRealPlayer()
    {
        return !svPlayer.IsServerside();
    }

    public bool IsCapable()
    {
        return !IsDead() && stance.functional;
    }

    public bool IsDriving()
    {
        return curTransport && curTransport.ActiveController() == this;
    }

    public bool IsPassenger()
    {
        return curTransport && curTransport.ActiveController() != this;
    }

    /// <summary>
    /// Arrested or restrained: both hold the player in cuffs.
    /// </summary>
    public bool IsHandcuffed()
    {
        return curEquipable.index == manager.arrested.index || IsRestrained();
    }

    public bool IsRestrained()
    {
        return curEquipable.index == manager.restrained.index;
    }

    public bool IsPolice()
    {
        return job.jobIndex == JobIndex.Police;
    }

    public bool IsPrisoner()
    {
        return job.jobIndex == JobIndex.Prisoner;
    }

    /// <summary>
    /// Prisoners play jail ball in two teams, split by ID: odd IDs are black.
    /// </summary>
    public bool IsBlack()
    {
        return (ID & 1) == 1;
    }

    public bool IsGangster()
    {
        return job.jobIndex >= JobIndex.GangsterRed && job.jobIndex <= JobIndex.GangsterBlue;
    }

    /// <summary>
    /// In the player's own apartment.
    /// </summary>
    public bool InApartment()
    {
        return ownedPlace != null && GetParent() == ownedPlace.transform;
    }

    #endregion

    #region Items

    /// <summary>
    /// Drivers fire the transport's weapons, others use the item in hand. Returns whether it
    /// fired.
    /// </summary>
    public bool Fire()
    {
        if (curTransport)
        {
            return IsDriving() && curTransport.HasWeapons() && curTransport.Fire();
        }

        ShUsable usable = curEquipable as ShUsable;
        if (usable && usable.CanUse())
        {
            usable.Use();
            return true;
        }
        return false;
    }

    /// <summary>
    /// A copy of the item is held at the view; for switchTime the player is switching and can't
    /// use it.
    /// </summary>
    public void SetEquipable(int index)
    {
        if (curEquipable)
        {
            Destroy(curEquipable.gameObject);
        }

        curEquipable = Instantiate(manager.GetEntity(index).gameObject, originT, false).GetComponent<ShEquipable>();
        curEquipable.InitializeOnPlayer(this);

        switchEndTime = Time.time + switchTime;
        if (!switching && gameObject.activeInHierarchy)
        {
            StartCoroutine(Switching());
        }
    }

    private IEnumerator Switching()
    {
        switching = true;
        while (Time.time < switchEndTime)
        {
            yield return null;
        }
        switching = false;
    }

    /// <summary>
    /// Puts the wearable on in its WearableType slot, replacing what was worn there.
    /// </summary>
    public void SetWearable(int index)
    {
        ShWearable prefab = manager.GetEntity<ShWearable>(index);
        int slot = (int)prefab.type;

        if (curWearables[slot])
        {
            Destroy(curWearables[slot].gameObject);
        }

        curWearables[slot] = Instantiate(prefab.gameObject, mainT, false).GetComponent<ShWearable>();
        curWearables[slot].InitializeOnPlayer(this);
    }

    /// <summary>
    /// Armor in percent: the protection of everything worn, at most 100.
    /// </summary>
    public void RecalculateArmor()
    {
        float armor = 0f;
        foreach (ShWearable wearable in curWearables)
        {
            if (wearable)
            {
                armor += wearable.protection;
            }
        }
        armorLevel = Mathf.Min(armor, 100f);
    }

    /// <summary>
    /// The effect runs for its maxTime; a new start extends it. The server tells the player's
    /// client, and the own client shows it on the camera.
    /// </summary>
    public void StartEffect(byte index)
    {
        PlayerEffect effect = effects[index];
        effect.expire = Time.time + effect.maxTime;
        currentEffect = index;

        if (!effect.active)
        {
            effect.active = true;
            StartCoroutine(EffectTimer(effect));
        }

        if (manager.isServer)
        {
            svPlayer.SendToSelf(Channel.Reliable, ClPacket.Effect, index);
        }
        else if (IsClientMain())
        {
            manager.mainCamera.StartCameraEffects(index);
        }
    }

    private IEnumerator EffectTimer(PlayerEffect effect)
    {
        while (Time.time < effect.expire)
        {
            yield return null;
        }
        effect.active = false;
    }

    /// <summary>
    /// Asks the server to consume one of the item.
    /// </summary>
    public void Consume(int index)
    {
        manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.Consume, index);
    }

    public bool HasItem(int index)
    {
        return MyItemCount(index) > 0;
    }

    /// <summary>
    /// All the ammo carried for the usable, clip included.
    /// </summary>
    public int AmmoCount(ShUsable usable)
    {
        return usable.ammoItem ? MyItemCount(usable.ammoItem.index) : 0;
    }

    /// <summary>
    /// A usable without an ammo item never runs out.
    /// </summary>
    public bool HaveAmmo(ShUsable usable)
    {
        return !usable.ammoItem || AmmoCount(usable) > 0;
    }

    public int MyMoneyCount()
    {
        return MyItemCount(manager.money.index);
    }

    /// <summary>
    /// Moves items between this player, otherEntity and the trade lists. With dispatch the server
    /// tells this player's client, the other side and the viewers; the own client shows the
    /// change.
    /// </summary>
    public override void TransferItem(byte deltaType, int itemIndex, int amount, bool dispatch = true)
    {
        ShPlayer otherPlayer = otherEntity as ShPlayer;
        int myCount = MyItemCount(itemIndex);
        int otherCount = otherPlayer ? otherPlayer.MyItemCount(itemIndex) : 0;

        MoveItems(deltaType, itemIndex, amount, otherEntity);

        int myDelta = MyItemCount(itemIndex) - myCount;
        ItemsChanged(itemIndex, myDelta);
        if (otherPlayer)
        {
            otherPlayer.ItemsChanged(itemIndex, otherPlayer.MyItemCount(itemIndex) - otherCount);
        }

        if (dispatch)
        {
            if (manager.isServer)
            {
                svPlayer.SendToSelf(Channel.Reliable, ClPacket.TransferItem, deltaType, itemIndex, amount);
                DispatchTransfer(deltaType, itemIndex, amount, otherEntity);
            }
            else if (IsClientMain())
            {
                ShItem item = manager.GetEntity<ShItem>(itemIndex);
                if (myDelta != 0)
                {
                    manager.clManager.ShowInventoryMessage(item, myDelta);
                }
                manager.clManager.RefreshListMenu<InventoryMenu>(item);
            }
        }
    }

    /// <summary>
    /// Weight follows myItems, and the usable in hand follows its ammo.
    /// </summary>
    private void ItemsChanged(int itemIndex, int delta)
    {
        if (delta == 0)
        {
            return;
        }

        weight = 0f;
        foreach (ShInventoryItem invItem in myItems.Values)
        {
            weight += invItem.item.weight * invItem.count;
        }

        ShUsable usable = curEquipable as ShUsable;
        if (usable && usable.ammoItem && usable.ammoItem.index == itemIndex)
        {
            usable.UpdateInfo(delta);
        }
    }

    public void TransferMoney(byte deltaType, int amount, bool dispatch = true)
    {
        TransferItem(deltaType, manager.money.index, amount, dispatch);
    }

    /// <summary>
    /// Wearables on the wire: each worn wearable's entity index, an int of Sizes.Index bytes in
    /// network order.
    /// </summary>
    public void DeserializeWearables(byte[] bytes)
    {
        for (int i = 0; i + Sizes.Index <= bytes.Length; i += Sizes.Index)
        {
            SetWearable(ToInt(bytes, i));
        }
    }

    #endregion

    #region Crimes

    public void AddCrime(byte crimeIndex)
    {
        offenses.Add(new ShOffense(manager, crimeIndex));
        UpdateWantedLevel();
    }

    public void ClearCrimes()
    {
        offenses.Clear();
        UpdateWantedLevel();
    }

    /// <summary>
    /// Offenses on the wire: per offense its crime index (one byte), then its time left, a float
    /// of Sizes.Float bytes in network order.
    /// </summary>
    public void DeserializeOffenses(byte[] bytes)
    {
        offenses.Clear();
        for (int i = 0; i + Sizes.Byte + Sizes.Float <= bytes.Length; i += Sizes.Byte + Sizes.Float)
        {
            offenses.Add(new ShOffense(manager, bytes[i], ToFloat(bytes, i + Sizes.Byte)));
        }
        UpdateWantedLevel();
    }

    /// <summary>
    /// One star per wantedJailtime seconds of jail the offenses carry, rounded up.
    /// </summary>
    private void UpdateWantedLevel()
    {
        float jailtime = 0f;
        foreach (ShOffense offense in offenses)
        {
            jailtime += offense.GetCrime().jailtime;
        }
        wantedLevel = Mathf.Min(Mathf.CeilToInt(jailtime / wantedJailtime), maxWantedLevel);
        wantedNormalized = (float)wantedLevel / maxWantedLevel;

        if (manager.isClient)
        {
            manager.clManager.RefreshListMenu<CrimeMenu>();
        }
    }

    #endregion

    #region Requests

    /// <summary>
    /// The server tells this player's client; the client lists it.
    /// </summary>
    public void RequestAdd(ShPlayer requester, RequestItem requestItem)
    {
        requests[requester] = requestItem;

        if (manager.isServer)
        {
            svPlayer.SendToSelf(Channel.Reliable, ClPacket.RequestAdd, requester.ID, requestItem.index);
        }
        else
        {
            manager.clManager.ShowGameMessage(requester.username + " requests " + requestItem.item.itemName);
            manager.clManager.RefreshListMenu<RequestsMenu>();
        }
    }

    public void RequestRemove(ShPlayer requester)
    {
        requests.Remove(requester);

        if (manager.isServer)
        {
            svPlayer.SendToSelf(Channel.Reliable, ClPacket.RequestRemove, requester.ID);
        }
        else
        {
            manager.clManager.RefreshListMenu<RequestsMenu>();
        }
    }

    #endregion
}
