using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shared base of every networked entity: identity, transform and place, inventory. The server
/// keeps svEntity and the client keeps clEntity; the other side's part is destroyed.
/// </summary>
public class ShEntity : MonoBehaviour
{
    public SvEntity svEntity;
    public ClEntity clEntity;

    [System.NonSerialized]
    public int ID;
    /// <summary>
    /// Prefab index, unique per prefab, for manager.GetEntity.
    /// </summary>
    public int index;
    [System.NonSerialized]
    public ShManager manager;

    [System.NonSerialized]
    public Transform mainT;
    [System.NonSerialized]
    public Renderer[] renderers;
    /// <summary>
    /// Set for entities registered with a manager; items held by players and button copies stay
    /// false.
    /// </summary>
    [System.NonSerialized]
    public bool isWorldEntity;

    public bool hasInventory;
    public int value;
    public int sortIndex;
    public Texture texture;

    [System.NonSerialized]
    public Dictionary<int, ShInventoryItem> myItems = new Dictionary<int, ShInventoryItem>();
    [System.NonSerialized]
    public Dictionary<int, ShInventoryItem> tradeItems = new Dictionary<int, ShInventoryItem>();
    /// <summary>
    /// Players with this entity's inventory open (server only).
    /// </summary>
    [System.NonSerialized]
    public HashSet<ShPlayer> viewers = new HashSet<ShPlayer>();

    protected void Awake()
    {
        mainT = transform;
    }

    public void PreInitialize(int id, ShManager manager, ClManager clManager)
    {
        PreInitialize(id, manager);
        clEntity.clManager = clManager;
    }

    public void PreInitialize(int id, ShManager manager, SvManager svManager)
    {
        PreInitialize(id, manager);
        svEntity.svManager = svManager;
    }

    protected virtual void PreInitialize(int id, ShManager manager)
    {
        // Also here: a client adds entities under place 0, which is hidden while its player is
        // inside, and an inactive object gets no Awake.
        mainT = transform;
        ID = id;
        this.manager = manager;
        isWorldEntity = true;
    }

    /// <summary>
    /// The side's part registers the entity and is enabled; the other side's part is destroyed.
    /// The server then spawns the entity where it stands, except random spawns, which wait
    /// inactive in their pool until a waypoint group spawns them.
    /// </summary>
    public virtual void Initialize()
    {
        // Inactive ones too: a client initializes new entities in place 0, hidden while inside.
        renderers = GetComponentsInChildren<Renderer>(true);
        enabled = true;

        if (manager.isServer)
        {
            // svEntity.Initialize calls DestroyExtras, which may still use the client part.
            svEntity.Initialize();
            Destroy(clEntity);
            clEntity = null;

            if (svEntity.randomSpawn)
            {
                gameObject.SetActive(false);
            }
            else
            {
                Spawn(GetPosition(), GetRotation(), GetParent());
            }

            svEntity.enabled = true;
        }
        else
        {
            Destroy(svEntity);
            svEntity = null;
            clEntity.Initialize();
            clEntity.enabled = true;

            // Others wait hidden for the server's activate; the own player gets none
            if (this != manager.clManager.myPlayer)
            {
                gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Removes what only a visible copy needs. Overrides add their own extras.
    /// </summary>
    public virtual void DestroyExtras()
    {
        if (renderers != null)
        {
            foreach (Renderer renderer in renderers)
            {
                Destroy(renderer);
            }
            renderers = null;
        }
    }

    /// <summary>
    /// Runs before the entity is deactivated or dies; on the server its viewers lose it.
    /// </summary>
    public virtual void CleanUp()
    {
        if (manager.isServer && hasInventory)
        {
            ClearAllViewers();
        }
    }

    public virtual void Destroy()
    {
        if (manager.isServer)
        {
            svEntity.Destroy();
        }
        else
        {
            clEntity.Destroy();
        }

        Destroy(gameObject);
    }

    public virtual void Spawn(Vector3 position, Quaternion rotation, Transform placeT)
    {
        SetParent(placeT);
        SetTransform(position, rotation);
        gameObject.SetActive(true);
    }

    public virtual void Reset(Vector3 position, Quaternion rotation, Transform placeT)
    {
        SetParent(placeT);
        SetTransform(position, rotation);
    }

    public virtual void SetTransform(Vector3 position, Quaternion rotation)
    {
        mainT.SetPositionAndRotation(position, rotation);
    }

    /// <summary>
    /// The player steering this entity, if any.
    /// </summary>
    public virtual ShPlayer ActiveController()
    {
        return null;
    }

    /// <summary>
    /// The movable this entity moves with, if any.
    /// </summary>
    public virtual ShMovable ActiveMovable()
    {
        return null;
    }

    #region Transform and place

    public Vector3 GetPosition()
    {
        return mainT.position;
    }

    public Quaternion GetRotation()
    {
        return mainT.rotation;
    }

    public Transform GetPositionT()
    {
        return mainT;
    }

    /// <summary>
    /// The place transform the entity is in.
    /// </summary>
    public Transform GetParent()
    {
        return mainT.parent;
    }

    public virtual void SetParent(Transform placeT)
    {
        mainT.SetParent(placeT);
    }

    /// <summary>
    /// Places are indexed by their sibling order under manager.placesT, as Place.GetIndex.
    /// </summary>
    public byte GetPlaceIndex()
    {
        return (byte)GetParent().GetSiblingIndex();
    }

    public Place GetPlace()
    {
        return manager.places[GetPlaceIndex()];
    }

    public bool IsOutside()
    {
        return GetParent() == manager.places[0].transform;
    }

    /// <summary>
    /// The point the entity sees and is seen from.
    /// </summary>
    public virtual Vector3 GetOrigin()
    {
        return GetPosition();
    }

    public float Distance(Vector3 position)
    {
        return Vector3.Distance(GetPosition(), position);
    }

    public float Distance(ShEntity other)
    {
        return Distance(other.GetPosition());
    }

    /// <summary>
    /// True when nothing hard lies between the two origins but the entities themselves.
    /// </summary>
    public bool CanSeeEntity(ShEntity other)
    {
        RaycastHit hit;
        if (Physics.Linecast(GetOrigin(), other.GetOrigin(), out hit, MaskIndex.hardMask))
        {
            ShEntity hitEntity = hit.collider.GetComponentInParent<ShEntity>();
            return hitEntity == other || hitEntity == this;
        }
        return true;
    }

    #endregion

    #region Inventory

    /// <summary>
    /// Fills the inventory from svEntity's initial items and item options; the result becomes the
    /// stock that restocking returns to.
    /// </summary>
    public void InventoryInitialize()
    {
        foreach (ShInventoryItem invItem in svEntity.initialItems)
        {
            TransferItem(DeltaInv.AddToMe, invItem.item.index, invItem.count, false);
        }

        foreach (ItemOption itemOption in svEntity.itemOptions)
        {
            if (Random.value < itemOption.chance)
            {
                TransferItem(DeltaInv.AddToMe, itemOption.option.index, Random.Range(itemOption.minCount, itemOption.maxCount + 1), false);
            }
        }

        svEntity.UpdateDefaultItems();
    }

    /// <summary>
    /// Closes the inventory menu of everyone viewing this entity.
    /// </summary>
    public void ClearAllViewers()
    {
        foreach (ShPlayer viewer in viewers)
        {
            if (viewer.otherEntity == this)
            {
                viewer.otherEntity = null;
            }
            viewer.svPlayer.SendToSelf(Channel.Reliable, ClPacket.DestroyMenu);
        }
        viewers.Clear();
    }

    public int ItemCount(Dictionary<int, ShInventoryItem> items, int itemIndex)
    {
        ShInventoryItem invItem;
        return items.TryGetValue(itemIndex, out invItem) ? invItem.count : 0;
    }

    public int MyItemCount(int itemIndex)
    {
        return ItemCount(myItems, itemIndex);
    }

    /// <summary>
    /// Moves items as the DeltaInv code says. With dispatch the server tells the viewers.
    /// </summary>
    public virtual void TransferItem(byte deltaType, int itemIndex, int amount, bool dispatch = true)
    {
        MoveItems(deltaType, itemIndex, amount, null);

        if (dispatch && manager.isServer)
        {
            DispatchTransfer(deltaType, itemIndex, amount, null);
        }
    }

    /// <summary>
    /// "Other" is the entity on the other side of the move: the one viewed, searched, shopped or
    /// traded with.
    /// </summary>
    protected void MoveItems(byte deltaType, int itemIndex, int amount, ShEntity other)
    {
        switch (deltaType)
        {
            case DeltaInv.AddToMe:
                ChangeItem(myItems, itemIndex, amount);
                break;
            case DeltaInv.RemoveFromMe:
                ChangeItem(myItems, itemIndex, -amount);
                break;
            case DeltaInv.AddToOther:
                ChangeItem(other.myItems, itemIndex, amount);
                break;
            case DeltaInv.RemoveFromOther:
                ChangeItem(other.myItems, itemIndex, -amount);
                break;
            case DeltaInv.MeToOther:
                ChangeItem(myItems, itemIndex, -amount);
                ChangeItem(other.myItems, itemIndex, amount);
                break;
            case DeltaInv.OtherToMe:
            case DeltaInv.StealFromOther:
                ChangeItem(other.myItems, itemIndex, -amount);
                ChangeItem(myItems, itemIndex, amount);
                break;
            case DeltaInv.MeToTrade:
                ChangeItem(myItems, itemIndex, -amount);
                ChangeItem(tradeItems, itemIndex, amount);
                break;
            case DeltaInv.TradeToMe:
                ChangeItem(tradeItems, itemIndex, -amount);
                ChangeItem(myItems, itemIndex, amount);
                break;
            case DeltaInv.OtherToTrade:
                ChangeItem(other.myItems, itemIndex, -amount);
                ChangeItem(other.tradeItems, itemIndex, amount);
                break;
            case DeltaInv.TradeToOther:
                ChangeItem(other.tradeItems, itemIndex, -amount);
                ChangeItem(other.myItems, itemIndex, amount);
                break;
        }
    }

    /// <summary>
    /// An entry that reaches zero is removed.
    /// </summary>
    private void ChangeItem(Dictionary<int, ShInventoryItem> items, int itemIndex, int amount)
    {
        ShInventoryItem invItem;
        if (items.TryGetValue(itemIndex, out invItem))
        {
            invItem.count += amount;
            if (invItem.count <= 0)
            {
                items.Remove(itemIndex);
            }
        }
        else if (amount > 0)
        {
            items.Add(itemIndex, new ShInventoryItem(manager.GetEntity<ShItem>(itemIndex), amount));
        }
    }

    /// <summary>
    /// Server side: this entity's viewers see the move as ViewerDelta; the other side gets the
    /// InverseDelta, and its viewers see that one.
    /// </summary>
    protected void DispatchTransfer(byte deltaType, int itemIndex, int amount, ShEntity other)
    {
        ShPlayer otherPlayer = other as ShPlayer;
        SendToViewers(DeltaInv.ViewerDelta[deltaType], itemIndex, amount, otherPlayer);

        byte inverseDelta = DeltaInv.InverseDelta[deltaType];
        if (other && inverseDelta != DeltaInv.Null)
        {
            if (otherPlayer)
            {
                otherPlayer.svPlayer.SendToSelf(Channel.Reliable, ClPacket.TransferItem, inverseDelta, itemIndex, amount);
            }
            other.SendToViewers(DeltaInv.ViewerDelta[inverseDelta], itemIndex, amount, this as ShPlayer);
        }
    }

    private void SendToViewers(byte viewerDelta, int itemIndex, int amount, ShPlayer except)
    {
        if (viewerDelta == DeltaInv.Null)
        {
            return;
        }

        foreach (ShPlayer viewer in viewers)
        {
            if (viewer != except)
            {
                viewer.svPlayer.SendToSelf(Channel.Reliable, ClPacket.TransferItem, viewerDelta, itemIndex, amount);
            }
        }
    }

    /// <summary>
    /// Replaces myItems. Layout: per item its index then its count, each an int of Sizes.Index /
    /// Sizes.Count bytes in network order (as SvTransport.SerializeRiders writes IDs).
    /// </summary>
    public void DeserializeMyItems(byte[] bytes)
    {
        foreach (ShInventoryItem invItem in new List<ShInventoryItem>(myItems.Values))
        {
            TransferItem(DeltaInv.RemoveFromMe, invItem.item.index, invItem.count, false);
        }

        for (int i = 0; i + Sizes.Index + Sizes.Count <= bytes.Length; i += Sizes.Index + Sizes.Count)
        {
            TransferItem(DeltaInv.AddToMe, ToInt(bytes, i), ToInt(bytes, i + Sizes.Index), false);
        }
    }

    protected static int ToInt(byte[] bytes, int offset)
    {
        byte[] temp = new byte[4];
        System.Array.Copy(bytes, offset, temp, 0, 4);
        return System.BitConverter.ToInt32(ShManager.NetworkOrder(temp), 0);
    }

    protected static float ToFloat(byte[] bytes, int offset)
    {
        byte[] temp = new byte[4];
        System.Array.Copy(bytes, offset, temp, 0, 4);
        return System.BitConverter.ToSingle(ShManager.NetworkOrder(temp), 0);
    }

    #endregion
}
