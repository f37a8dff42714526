/// <summary>
/// Base for items that can be attached to a player. InitializeOnPlayer binds the item to the player
/// and its manager, removes its colliders and gathers child renderers. It then keeps only one side:
/// on the server it runs DestroyExtras and removes clEntity, otherwise it removes svEntity.
/// GetValue prices the item with an optional markup and a divisor that grows with count.
/// </summary>
public abstract class ShItem : ShEntity
{
    public ClItem clItem;

    public string itemName;

    public bool needItem;

    public bool illegal;

    public float weight;

    [System.NonSerialized]
    public ShPlayer player;

    public override void DestroyExtras()
    {
        base.DestroyExtras();
        foreach (UnityEngine.Transform positionT in GetPositionT())
        {
            UnityEngine.Object.Destroy(positionT.gameObject);
        }
    }

    public virtual void InitializeOnPlayer(ShPlayer player)
    {
        this.player = player;
        manager = player.manager;
        foreach (UnityEngine.Collider collider in GetComponents<UnityEngine.Collider>())
        {
            UnityEngine.Object.Destroy(collider);
        }
        renderers = GetComponentsInChildren<UnityEngine.Renderer>();
        if (manager.isServer)
        {
            DestroyExtras();
            UnityEngine.Object.Destroy(clEntity);
            clEntity = null;
            svEntity.enabled = true;
        }
        else
        {
            // Only the main player's items seen in first-person camera mode move to the
            // first-person layer.
            if (player.clPlayer.isMain && manager.mainCamera.cameraMode == CameraMode.FirstPerson)
            {
                clItem.SetLayer(LayerIndex.firstPersonLayer);
            }
            UnityEngine.Object.Destroy(svEntity);
            svEntity = null;
            clEntity.enabled = true;
        }
        // The item is enabled only after the unused side's component has been destroyed and the
        // remaining one enabled.
        enabled = true;
    }

    public int GetValue(int count, bool markup)
    {
        float value = markup ? this.value * 1.5f : this.value;
        // Pre-incrementing keeps count 0 from producing a zero divisor. Example: value 100 with
        // markup is 150; count 0 gives 150 / 1 = 150; count 9 gives 150 / 10^0.1 ≈ 119.2, rounded
        // up to 120.
        return UnityEngine.Mathf.CeilToInt(value / UnityEngine.Mathf.Pow(++count, 0.1f));
    }
}
