/// <summary>
/// Wearable item with a slot type and protection value. Putting it on a player recalculates armor.
/// If it has a skinned mesh, the client attaches that mesh to the player's actor, and for the main
/// player in first person, face and head pieces cast only shadows. The first child of the position
/// transform is then destroyed. DestroyExtras also removes any Animator.
/// </summary>
public class ShWearable : ShItem
{
    public UnityEngine.SkinnedMeshRenderer skinnedMesh;

    public WearableType type;

    public float protection;

    public override void DestroyExtras()
    {
        base.DestroyExtras();
        UnityEngine.Animator animator;
        if (animator = GetComponent<UnityEngine.Animator>())
        {
            UnityEngine.Object.Destroy(animator);
        }
    }

    public override void InitializeOnPlayer(ShPlayer player)
    {
        base.InitializeOnPlayer(player);
        player.RecalculateArmor();
        if (skinnedMesh)
        {

            if (manager.isClient)
            {
                player.clPlayer.AssignToActor(skinnedMesh);
                if (player.clPlayer.isMain)
                {
                    if (manager.mainCamera.cameraMode == CameraMode.FirstPerson)
                    {
                        // Face and head meshes would sit in front of the first-person camera, so
                        // only their shadows are drawn.
                        if (type == WearableType.Face || type == WearableType.Head)
                        {
                            skinnedMesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
                        }
                    }
                    skinnedMesh.updateWhenOffscreen = true;
                }
            }
            // This runs on server and client alike whenever skinnedMesh is set, not only inside
            // the client branch.
            UnityEngine.Object.Destroy(GetPositionT().GetChild(0).gameObject);
        }
        // Only the main client player's inventory menu is refreshed, so it lists the newly worn
        // item.
        if (player.IsClientMain())
        {
            manager.clManager.RefreshListMenu<InventoryMenu>();
        }
    }
}
