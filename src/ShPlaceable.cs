/*
 * Places a copy of placeableEntity where the player aims. InitializeOnPlayer reads the prefab's
 * BoxCollider to size an overlap box, destroys in-hand renderers on clients unless showInHand is
 * set, and starts UpdateBlueprint for the main player. That coroutine moves a collider-less
 * preview to the aim point every frame and tints it by CanPlace. HitCheck needs a ray hit within
 * 10 units, a free box, and a surface not facing down. HitComplete then adds the entity on the
 * server when the place is fixed or under the apartment limit, and calls RemoveAmmo.
 */
using System.Collections;
using UnityEngine;

public class ShPlaceable : ShUsable
{
    #region Variables

    [SerializeField] protected Material goodMaterial = null, badMaterial = null;
    /// <summary>
    /// Latest aim ray result, refreshed by UpdateHitPoint and read by CanPlace, HitCheck and the
    /// preview loop.
    /// </summary>
    protected RaycastHit hitPoint;
    protected GameObject blueprint;
    protected Transform blueprintTransform;
    protected MeshRenderer blueprintRenderer;
    /// <summary>
    /// Remembers the preview's current tint, so SetMaterial runs only when placeability flips.
    /// </summary>
    protected bool isGood;

    [SerializeField]
    protected GameObject placeableEntity = null;

    [SerializeField]
    protected bool showInHand = false;

    /// <summary>
    /// The checked box is 10% smaller per axis than the collider: a size of 2 gives a half-extent
    /// of 0.9.
    /// </summary>
    protected Vector3 colliderCenter;
    protected Vector3 colliderExtents;
    #endregion
    #region Methods

    private bool UpdateHitPoint()
    {
        return Physics.Raycast(player.originT.position, player.originT.forward, out hitPoint, 10, MaskIndex.defaultMask);
    }

    protected virtual bool CanPlace()
    {
        // Raycasts again so CanPlace always tests a fresh hit, even when the caller has just
        // raycast.
        UpdateHitPoint();

		// The center's x and z are negated to match the LookRotation(-forward) facing used at
		// spawn. The box is free only if nothing on the default mask overlaps it. The normal test
		// rejects surfaces facing down, such as a normal y of -0.5.
		return !Physics.CheckBox(hitPoint.point + player.GetPositionT().TransformVector(-colliderCenter.x, colliderCenter.y, -colliderCenter.z), colliderExtents,
			Quaternion.LookRotation(-player.GetPositionT().forward), MaskIndex.defaultMask) && hitPoint.normal.y > -0.1f;
    }

    public override void InitializeOnPlayer(ShPlayer player)
    {
        // With no prefab assigned, falls back to the manager's entity registered for this index.
        if (!placeableEntity)
            placeableEntity = player.manager.GetEntity(index).gameObject;
        
        BoxCollider box = placeableEntity.GetComponent<BoxCollider>();
        colliderCenter = box.center;
        colliderExtents = box.size * 0.45f;

        base.InitializeOnPlayer(player);

        if (manager.isClient)
        {
            // Unless showInHand is set, client renderers are destroyed, so nothing is drawn in
            // hand.
            if (!showInHand && renderers != null)
            {
                foreach (Renderer r in renderers)
                    Destroy(r);
                renderers = null;
            }

            // Only the main player gets the placement preview.
            if (player.clPlayer.isMain)
            {
                StartCoroutine(UpdateBlueprint());
            }
        }
    }

    

    public override bool HitCheck(out RaycastHit hit)
    {
        // A ray miss short-circuits, so an unsuitable area is reported without running the box
        // check.
        bool canUse = UpdateHitPoint() && CanPlace();
        hit = hitPoint;
        if(player.IsClientMain() && !canUse)
            manager.clManager.ShowGameMessage("Not a suitable area");
        return canUse;
    }

    protected bool ValidPlacement()
    {
        Transform place = player.GetParent();
        // Server only: fixed places always pass, and any other place must have an ApartmentCount
        // below apartmentLimit.
        return manager.isServer && (manager.fixedPlaces.Contains(place) || manager.ApartmentCount(place) < manager.apartmentLimit);
    }

    protected override void HitComplete(RaycastHit hit)
    {
        if (ValidPlacement())
        {
            // Spawns facing back toward the player, the same rotation that the preview and the
            // overlap box use.
            manager.svManager.AddNewEntity(placeableEntity, player.GetPlace(), hit.point, Quaternion.LookRotation(-player.GetPositionT().forward), false);
            RemoveAmmo(true);
        }
    }

    protected void OnDestroy()
    {
        // Removes the preview copy when this item is destroyed.
        if (blueprint)
        {
            Destroy(blueprint);
            blueprint = null;
        }
    }

    protected void SetMaterial(bool good)
    {
        isGood = good;
        Material material;
        if (good)
            material = goodMaterial;
        else
            material = badMaterial;
        // Every material slot gets the same good or bad material, then the array is assigned back
        // as a whole so the renderer picks up the change.
        Material[] materials = blueprintRenderer.sharedMaterials;
        for (int i = 0; i < materials.Length; i++)
            materials[i] = material;
        blueprintRenderer.sharedMaterials = materials;
    }

    protected IEnumerator UpdateBlueprint()
    {
        // The preview keeps its renderer but loses every collider. Each collider is disabled first
        // because Destroy only takes effect at the end of the frame.
        blueprint = Instantiate(placeableEntity);

        Collider[] colliders = blueprint.GetComponents<Collider>();
        foreach (Collider c in colliders)
        {
            c.enabled = false;
            Destroy(c);
        }

        blueprintTransform = blueprint.GetComponent<Transform>();
        blueprintRenderer = blueprint.GetComponent<MeshRenderer>();
        SetMaterial(true);
        // Loops every frame for as long as the coroutine lives. A ray miss hides the preview
        // rather than leaving it at the last point.
        while (true)
        {
            if (UpdateHitPoint())
            {
                blueprintTransform.position = hitPoint.point;
                blueprintTransform.rotation = Quaternion.LookRotation(-player.GetPositionT().forward);
                HandleRenderer(true);
            }
            else
            {
                HandleRenderer(false);
            }
            yield return new WaitForEndOfFrame();
        }
    }

    protected void HandleRenderer(bool draw)
    {
        // Material and visibility change only on transitions, not every frame.
        if (draw)
        {
            if (CanPlace())
            {
                if (!isGood)
                    SetMaterial(true);
            }
            else if (isGood)
                SetMaterial(false);
            if (!blueprintRenderer.enabled)
                blueprintRenderer.enabled = true;
        }
        else if (blueprintRenderer.enabled)
            blueprintRenderer.enabled = false;
    }
    #endregion
}
