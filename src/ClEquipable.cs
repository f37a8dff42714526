/*
 * Extends an item's action list with four key-binding entries and one unbind entry, and drives the
 * first-person zoom. Each bind action passes a fixed slot (0 to 3) to Equip, which puts the
 * manager's entity for this index into that equipment slot and refreshes the inventory menu.
 * Unbind resets every slot holding this index to the manager's hands. StartZoom runs SetZoom only
 * when the player is not switching and the camera is in first person. SetZoom eases zoomAmount
 * toward zoomFactor or back to 1 each frame and maps it onto camera pose and field of view.
 */
using System.Collections;
using UnityEngine;

public class ClEquipable : ClItem
{
    #region Variables
    [SerializeField]
    protected ShEquipable equipable = null;
    public float zoomFactor;
    public Transform zoomT;
    /// <summary>
    /// Current magnification, kept between 1 and zoomFactor by SetZoom. Because it is a field, a
    /// new SetZoom run starts easing from wherever the last run stopped.
    /// </summary>
    private float zoomAmount = 1f;
    #endregion
    #region Methods


    public override void RefreshActions()
    {
        base.RefreshActions();
        actions.Add(new Action("Bind Key 1", BindKeyTest, BindKey1Action));
        actions.Add(new Action("Bind Key 2", BindKeyTest, BindKey2Action));
        actions.Add(new Action("Bind Key 3", BindKeyTest, BindKey3Action));
        actions.Add(new Action("Bind Key 4", BindKeyTest, BindKey4Action));
        actions.Add(new Action("Unbind Key", UnbindKeyTest, UnbindKeyAction));
    }

    #region Zoom
    public virtual void StartZoom()
    {
        if (equipable.player.switching || equipable.player.manager.mainCamera.cameraMode != CameraMode.FirstPerson)
            return;
        StartCoroutine(SetZoom());
    }

    /// <summary>
    /// Captures the player's zoom flag once and loops only while that flag is unchanged, so
    /// flipping it ends this run at the next check.
    /// </summary>
    protected IEnumerator SetZoom()
    {
        MainCamera cam = equipable.manager.mainCamera;
        float normalFOV = cam.defaultFOV;
        float zoomFOV = cam.defaultFOV / zoomFactor;
        bool zoom = equipable.player.clPlayer.zoom;
        bool stop = false;


        // Zooming in with a zoomT parents the first-person transform to zoomT; in every other case
        // it goes back under the world camera transform.
        if (zoom && zoomT)
            cam.firstPersonT.parent = zoomT;
        else
            cam.firstPersonT.parent = cam.worldCameraT;

        while (equipable.player.clPlayer.zoom == zoom)
        {
            // Step size grows with zoomFactor. With zoomFactor 4 at 60 fps, each frame moves
            // 4*3/60 = 0.2, so zooming from 1 to 4 takes 15 frames.
            float zoomDelta = Time.deltaTime * zoomFactor * 3;
            if (zoom)
            {
                zoomAmount += zoomDelta;
                if (zoomAmount > zoomFactor)
                {
                    zoomAmount = zoomFactor;
                    stop = true;
                }
            }
            else
            {
                zoomAmount -= zoomDelta;
                if (zoomAmount < 1)
                {
                    zoomAmount = 1;
                    stop = true;
                }
            }
            // Maps zoomAmount onto 0..1. With zoomFactor 4 and zoomAmount 2.5, interp = 1.5/3 =
            // 0.5.
            float interp = (zoomAmount - 1) / (zoomFactor - 1);


            // Without zoomT only the field of view changes. With it, the camera pose is also
            // blended from the world camera toward zoomT.
            if (zoomT)
            {
                Vector3 basePos = cam.worldCameraT.position, zoomPos = zoomT.position;
                Quaternion baserot = cam.worldCameraT.rotation, zoomRot = zoomT.rotation;
                cam.firstPersonT.position = Vector3.Lerp(basePos, zoomPos, interp);
                cam.firstPersonT.rotation = Quaternion.Slerp(baserot, zoomRot, interp);
            }
            Camera worldCam = cam.worldCamera;
            {
                // Both cameras get the same FOV so the two views stay matched. With defaultFOV 60,
                // zoomFactor 4 and interp 0.5, this is Lerp(60, 15, 0.5) = 37.5.
                float fieldVal = Mathf.Lerp(normalFOV, zoomFOV, interp);
                cam.firstPersonCamera.fieldOfView = fieldVal;
                worldCam.fieldOfView = fieldVal;
            }
            // stop is set only when a clamp is hit, so the exact end value is applied on the final
            // frame before the coroutine exits.
            if (stop)
                yield break;
            yield return new WaitForEndOfFrame();
        }
    }
    #endregion

    /// <summary>
    /// Binding is offered only from an unequipped button; UnbindKeyTest offers unbinding only from
    /// an equipped one.
    /// </summary>
    protected bool BindKeyTest()
    {
        return ButtonTest() && buttonInfo.type == ButtonType.Unequipped;
    }

    protected bool UnbindKeyTest()
    {
        return ButtonTest() && buttonInfo.type == ButtonType.Equipped;
    }

    protected void UnbindKeyAction()
    {
        // Scans every slot without stopping at the first match, so each slot bound to this item
        // index is reset to hands.
        ShEquipable[] items = buttonInfo.myPlayer.clPlayer.equipable;
        for (int i = 0; i < items.Length; i++)
        {
            if (items[i].index == entity.index)
            {
                buttonInfo.myPlayer.clPlayer.ChangeEquipment(i, buttonInfo.myPlayer.manager.hands);
            }
        }
        inventoryMenu.Refill();
    }

    /// <summary>
    /// Puts the manager's entity with this item's index into slot i and refreshes the inventory
    /// menu.
    /// </summary>
    private void Equip(int i)
    {
        buttonInfo.myPlayer.clPlayer.ChangeEquipment(i, buttonInfo.manager.GetEntity<ShEquipable>(entity.index));
        inventoryMenu.Refill();
    }

    /// <summary>
    /// Key N maps to slot N-1.
    /// </summary>
    protected void BindKey1Action()
    {
        Equip(0);
    }

    protected void BindKey2Action()
    {
        Equip(1);
    }

    protected void BindKey3Action()
    {
        Equip(2);
    }

    protected void BindKey4Action()
    {
        Equip(3);
    }
    #endregion
}
