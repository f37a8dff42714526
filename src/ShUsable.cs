/// <summary>
/// Shared logic for equipable items that fire. Use sets the next allowed time, runs burstSize hit
/// checks and calls HitComplete for each hit. On the client it also plays the use sound and, if
/// enabled, the fire trigger. CanUse gates use by that cooldown, weapon switching, movement mode
/// and stance. Ammo is counted and removed through the player using ammoItem.
/// </summary>
public abstract class ShUsable : ShEquipable
{
    [System.NonSerialized]
    public byte currentBurst;

    public byte burstSize = 1;
    [UnityEngine.SerializeField]
    protected float useDelay = 1f;
    [UnityEngine.SerializeField]
    protected bool automatic;
    [UnityEngine.SerializeField]
    protected bool fireAnimation = true;
    public ShItem ammoItem;
    protected float nextUsableTime;
    [UnityEngine.SerializeField]
    protected UnityEngine.AudioSource useSound;

    protected abstract void HitComplete(UnityEngine.RaycastHit hit);

    public abstract bool HitCheck(out UnityEngine.RaycastHit hit);

    public virtual void Use()
    {
        nextUsableTime = UnityEngine.Time.time + useDelay;
        currentBurst = 0;
        // With burstSize 3 the loop checks hits with currentBurst 0, 1 and 2; with burstSize 0 no
        // hit is checked, but the sound and animation still play.
        while (currentBurst < burstSize)
        {
            UnityEngine.RaycastHit hit;
            if (HitCheck(out hit))
            {
                HitComplete(hit);
            }
            ++currentBurst;
        }
        if (manager.isClient)
        {
            useSound.Play();
            if (fireAnimation)
            {
                player.clPlayer.animator.SetTrigger("fire");
            }
        }
    }

    public virtual bool CanUse()
    {
        if (UnityEngine.Time.time > nextUsableTime && !player.switching && player.mode != MoveMode.Fast && player.stance.functional)
        {
            // Automatic items pass here. Non-automatic ones always pass on the server and for
            // non-main players, but the main client needs a fresh Fire key press, so holding the
            // key does not repeat.
            return !automatic ? (manager.isServer || !player.clPlayer.isMain || manager.GetKeyDown(Key.Fire, false)) : true;
        }
        return false;
    }

    public virtual string GetAmmoString()
    {
        // Without an ammo item the ammo string is empty.
        if (ammoItem)
        {
            return player.AmmoCount(this).ToString();
        }
        return string.Empty;
    }

    protected void RemoveAmmo(bool dispatch)
    {
        // Items without ammoItem use no ammo, so nothing is removed.
        if (ammoItem)
        {
            player.TransferItem(DeltaInv.RemoveFromMe, ammoItem.index, 1, dispatch);
        }
    }

    public virtual void UpdateInfo(int delta)
    {
        if (player.IsClientMain())
        {
            manager.clManager.HUD.UpdateHUDAmmo();
        }
    }
}
