/*
 * Implements a gun with a clip, reloading, and recoil that widens spread, with checks for which
 * side (server or client) runs each step. InitializeOnPlayer fills the clip and starts
 * HandleRecoil. Each Use raises recoilFactor and pitches the view, and HandleRecoil decays
 * recoilFactor back to 1 every physics step. HitCheck rejects an empty clip or a burst index out
 * of range, then casts along ShootVector, which picks a precomputed random offset by bullet
 * number. ReloadStart runs a coroutine that keeps reloading set for twice the switch time, then
 * tops up the clip from owned ammo.
 */
using UnityEngine;
using System.Collections;

public class ShGun : ShWeapon
{
	#region Variables

	[SerializeField] protected float accuracy;
	[SerializeField] protected float recoil;
    public int clipSize;
    [System.NonSerialized]
    public int currentClip;
    [System.NonSerialized]
    public bool reloading;
	[SerializeField] protected AudioSource clickSound;
	[SerializeField] protected AudioSource reloadSound;
	/// <summary>
	/// Spread multiplier: 1 at rest, raised by recoil on each Use and decayed back by HandleRecoil.
	/// </summary>
	[System.NonSerialized] public float recoilFactor = 1;

	#endregion
	#region Methods

	public override void InitializeOnPlayer(ShPlayer player)
	{
		base.InitializeOnPlayer(player);

        // The server and the local main player fill the clip from owned ammo, capped at clipSize;
        // other clients simply use clipSize.
        if (manager.isServer || player.IsClientMain())
            currentClip = Mathf.Min(clipSize, player.MyItemCount(ammoItem.index));
        else
            currentClip = clipSize;
		StartCoroutine(HandleRecoil());
	}

	public override string GetAmmoString()
	{
		// With 30 total ammo and 12 in the clip, this reads 12/18.
		return currentClip + "/" + (player.AmmoCount(this) - currentClip);
	}

	protected Vector3 ShootVector()
	{
		// Indexes the randomVector table. With currentClip 5, burstSize 3 and currentBurst 0,
		// bulletNum = 15 - 0 - 1 = 14.
		int bulletNum = currentClip * burstSize - currentBurst - 1;
		Vector3 randVector = (Vector3)manager.randomVector[bulletNum];
		// x scales the cone angle by accuracy and recoilFactor. y is turned into radians around
		// the forward axis, covering 0 to 2π when y lies in 0..1.
		float angle = randVector.x * accuracy * recoilFactor;
		float axis = randVector.y * 2f * Mathf.PI;
		// The sideways offset is added to local forward, then turned into world space by originT.
		Vector3 shootVector = (angle * Mathf.Cos(axis) * Vector3.right) + (angle * Mathf.Sin(axis) * Vector3.up) + Vector3.forward;
		return player.originT.TransformDirection(shootVector);
	}

	public override bool HitCheck(out RaycastHit hit)
	{
        // An empty clip, or a burst index outside 0..burstSize-1, returns a default hit and false.
        if(currentClip <= 0 || currentBurst < 0 || currentBurst >= burstSize)
        {
            hit = new RaycastHit();
            return false;
        }
        Vector3 shootVector = ShootVector();
        if (Physics.Raycast(player.originT.position, shootVector, out hit, range, MaskIndex.hitscanMask))
        {
            ShMovable movable = hit.collider.GetComponentInParent<ShMovable>();
            // Trails and debris are drawn only on clients; the returned result does not depend on
            // them.
            if (manager.isClient)
            {
                manager.trailBuffer.Execute(GetPosition(), hit.point);
            }
            // Only a movable other than the shooter counts as a hit; every other hit returns
            // false.
            if (movable && movable != player)
            {
                if (manager.isClient)
                    movable.clMovable.PlayHitEffect(hit);
                return true;
            }
            else if (manager.isClient)
            {
                manager.debrisBuffer.Execute(hit, player.GetParent());
            }
        }
        else if(manager.isClient)
        {
            // On a miss, the trail runs the full range along the shot direction.
            manager.trailBuffer.Execute(GetPosition(), GetPosition() + shootVector * range);
        }

        return false;
	}


	public override void Use()
	{
        base.Use();
		if (player.IsPhysical())
            RemoveAmmo(false);
		recoilFactor += recoil;
		// The kick is 10×recoil degrees, but at most 1 degree less than the current angle between
		// view forward and body up. With recoil 0.5 and 8 degrees left, the kick is 7.
		float angle = Mathf.Min(10 * recoil, Vector3.Angle(player.GetRotationT().forward, player.GetPositionT().up) - 1);
		player.GetRotationT().Rotate(Vector3.right, -angle, Space.Self);
	}

	/// <summary>
	/// Runs once per physics step until the player dies. Values above 1 decay and rescale the
	/// crosshairs; any value below 1 snaps to 1.
	/// </summary>
	IEnumerator HandleRecoil()
	{
		while (!player.IsDead())
		{
			if (recoilFactor > 1)
			{
				if (player.IsClientMain())
					manager.clManager.HUD.ScaleCrosshairs(recoilFactor);
				// With a 0.02 s fixed step, a recoilFactor of 1.5 needs 25 steps to get back to 1.
				recoilFactor -= Time.fixedDeltaTime;
			}
			else if (recoilFactor < 1)
			{
				recoilFactor = 1;
				if (player.IsClientMain())
					manager.clManager.HUD.ScaleCrosshairs(recoilFactor);
			}
			yield return new WaitForFixedUpdate();
		}
	}

    public override void UpdateInfo(int delta)
    {
        // Clamps to 0..clipSize. With clipSize 10, currentClip 8 and delta 5, the result is 10.
        currentClip = Mathf.Clamp(currentClip + delta, 0, clipSize);
        base.UpdateInfo(delta);
    }

    public bool CanReload()
    {
        return !reloading && currentClip < clipSize && player.HaveAmmo(this);
    }

    public void ReloadStart()
    {
        StartCoroutine(ReloadCoroutine());
    }

    /// <summary>
    /// Clears reloading whenever the object is enabled. A reload cut short by death, or by
    /// disabling the object, exits without clearing it.
    /// </summary>
    protected void OnEnable()
    {
        reloading = false;
    }

    IEnumerator ReloadCoroutine()
    {
        reloading = true;

        if (manager.isClient)
        {
            player.clPlayer.animator.SetTrigger("reload");
            reloadSound.Play();
        }

        // The wait is checked every physics step; dying ends the coroutine with no ammo added.
        float endTime = Time.time + player.switchTime * 2;
        while (Time.time < endTime)
        {
            if(player.IsDead())
            {
                yield break;
            }
            yield return new WaitForFixedUpdate();
        }

        reloading = false;
        
        if (player.IsPhysical())
        {
            // Counts owned ammo not already in the clip, capped at clipSize. With 25 owned, 5
            // loaded and clipSize 10: remaining = min(20, 10) = 10, clipDifference = 5, so 5 are
            // added.
            int remainingAmmo = Mathf.Clamp(player.MyItemCount(ammoItem.index) - currentClip, 0, clipSize);
            int clipDifference = clipSize - currentClip;
            int difference = Mathf.Min(remainingAmmo, clipDifference);
            currentClip += difference;
        }
        
        if (player.IsClientMain())
            manager.clManager.HUD.UpdateHUDAmmo();
    }

    public override bool CanUse()
	{
		if (!base.CanUse())
			return false;
		// An empty clip on a physical player blocks use for half a second; the click plays only
		// for the local main player.
		if (player.IsPhysical() && currentClip <= 0)
		{
			nextUsableTime = Time.time + 0.5f;
			if (player.IsClientMain())
				clickSound.Play();
			return false;
		}
        if (reloading)
            return false;
        return true;
	}
    #endregion
}
