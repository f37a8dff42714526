/*
 * Client side of a networked entity. Initialize registers the paired ShEntity in the manager's
 * entity list, and Destroy removes it. It builds the View Items, Get Value and Buy actions, each
 * of which sends the entity ID to the server. It also applies transform data read from network
 * messages, manages an optional map marker, and creates an outline highlight lazily. Initialize
 * must run first, because it caches clManager, which the actions, markers and highlight all use.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ClEntity : ClActionable {
    [SerializeField]
    protected ShEntity entity = default;//References
    [System.NonSerialized]
    public SpriteRenderer mapMarkerSprite = null;
    /// <summary>
    /// Both arrays are filled on the first HighlightEntity call. The originals are the renderer's
    /// shared materials; the highlighted ones are copies using the outline shader. A null
    /// highlightedMaterials means the copies were never made.
    /// </summary>
    protected Material[] originalMaterials;
    protected Material[] highlightedMaterials;
    [System.NonSerialized]
    public ClManager clManager;//Cached Reference
    
    public override void RefreshActions() {
        base.RefreshActions();
        
        actions.Add(new Action("View Items", ViewTest, ViewAction));
        actions.Add(new Action("Get Value", BuyEntityTest, GetEntityValueAction));
        actions.Add(new Action("Buy", BuyEntityTest, BuyEntityAction));
    }
    
    /// <summary>
    /// Reading materials gives the first renderer its own material copies, so swapping their shader
    /// leaves the shared originals untouched.
    /// </summary>
    void InitializeMaterials() {
        originalMaterials = entity.renderers[0].sharedMaterials;
        highlightedMaterials = entity.renderers[0].materials;
        foreach (Material material in highlightedMaterials) {
            material.shader = clManager.outlineShader;
        }
    }
    
    public override void Initialize() {
        // clManager is cached before base.Initialize builds the actions, so every action and
        // helper can reach the manager.
        clManager = entity.manager.clManager;
        entity.manager.entities.Add(entity);
        base.Initialize();
    }
    
    /// <summary>
    /// The originals go back on the renderer before the copies are destroyed, so the renderer is
    /// left holding the originals rather than the destroyed copies. Clearing the field lets a later
    /// highlight rebuild the copies.
    /// </summary>
    void CleanUpMaterials() {
        entity.renderers[0].sharedMaterials = originalMaterials;
        foreach (Material material in highlightedMaterials) {
            Destroy(material);
        }
        highlightedMaterials = null;
    }
    
    /// <summary>
    /// Returns true only when a new marker was created; an existing marker is just recolored. New
    /// markers are parented to the entity's position transform and placed on the map layer.
    /// </summary>
    public bool StartMapMarker(Color color) {
        bool isNew;
        if (mapMarkerSprite) {
            isNew = false;
        } else {
            var mapMarker = Instantiate(clManager.mapMarkerPrefab, entity.GetPositionT(), false);
            mapMarker.layer = LayerIndex.mapLayer;
            mapMarkerSprite = mapMarker.GetComponent<SpriteRenderer>();
            isNew = true;
        }
        mapMarkerSprite.color = color;
        return isNew;
    }
    
    public void DestroyMapMarker() {
        Destroy(mapMarkerSprite.gameObject);
        // Clearing the field makes the next StartMapMarker create a fresh marker.
        mapMarkerSprite = null;
    }
    
    public virtual void Destroy() {
        // Material copies exist only if the entity was ever highlighted.
        if (highlightedMaterials != null) {
            CleanUpMaterials();
        }
        entity.manager.entities.Remove(entity);
    }
     
    public void ClDeactivateEntity() {
        entity.CleanUp();
        gameObject.SetActive(false);
    }
    
    /// <summary>
    /// Reads one boolean: true parents the entity under the local player's parent, false unparents
    /// it. Subclasses read their extra fields after this call, so the read order must match how the
    /// message was written.
    /// </summary>
    public virtual void ClActivateEntity(NetworkReader reader) {
        Transform newParent;
        if (reader.ReadBoolean()) {
            newParent = clManager.myPlayer.GetParent();
        } else {
            newParent = null;
        }
        entity.Spawn(entity.GetPosition(), entity.GetRotation(), newParent);
    }
    
    protected virtual bool BuyEntityTest() {
        // Returning false here means Get Value and Buy fail their test unless a subclass overrides
        // this method.
        return false;
    }
    
    protected bool ViewTest() {
        // Only world entities that have an inventory qualify, and players and safes are excluded.
        return entity.isWorldEntity && entity.hasInventory && !(entity is ShPlayer) && !(entity is ShSafe);
    }
    
    protected void ViewAction() {
        clManager.SendToServer(Channel.Reliable, (byte)Packets.View, new object[] { entity.ID });
    }
    
    protected void GetEntityValueAction() {
        clManager.SendToServer(Channel.Reliable, (byte)Packets.GetEntityValue, new object[] { entity.ID });
    }
    
    protected void BuyEntityAction() {
        clManager.SendToServer(Channel.Reliable, (byte)Packets.BuyEntity, new object[] { entity.ID });
    }
    
    protected void CollectAction() {
        clManager.SendToServer(Channel.Reliable, (byte)Packets.Collect, new object[] { entity.ID });
    }
    
    public virtual void ClEntityData(NetworkReader reader) {
        // Reads a position and then a rotation.
        entity.SetTransform(reader.ReadVector3(),reader.ReadQuaternion());
    }
    
    public void HighlightEntity(bool setting) {
        // Entities whose first renderer is missing are skipped. The material copies are made only
        // on the first call.
        if (entity.renderers[0]) {
            if (highlightedMaterials == null) {
                InitializeMaterials();
            }
            if (setting) {
                entity.renderers[0].sharedMaterials = highlightedMaterials;
            } else {
                entity.renderers[0].sharedMaterials = originalMaterials;
            }
        }
    }
    
    public virtual void ResetTransformAndStates(Vector3 position, Quaternion rotation){
        entity.SetTransform(position, rotation);
    }
}
