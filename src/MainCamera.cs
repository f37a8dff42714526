/*
 * Drives the world and first-person cameras. Before the client starts, Awake's coroutines cycle
 * through child camera locations and sweep between each one's two points. StartClient stops them,
 * removes the main-menu components and locations, and records the default field of view. After
 * that, SetToPlayer must come before the methods that read the player. SetCamera applies a mode,
 * HandleCamera moves and aims the free camera each call, and screenshots and effects temporarily
 * override the PlayerPrefs graphics toggles.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;

public class MainCamera : MonoBehaviour
{
    public Transform worldCameraT;
    public Transform firstPersonT;
    public Camera worldCamera;
    public Camera firstPersonCamera;
    public Behaviour fogComponent;
    public Behaviour occlusionComponent;
    public Behaviour bloomComponent;
    public Behaviour sunShaftsComponent;
    public string fogKey;
    public string occlusionKey;
    public string bloomKey;
    public string sunShaftsKey;
    [SerializeField]
    private CameraEffects[] effects;
    [SerializeField]
    private Component[] mainMenuComponents;
    [SerializeField]
    private Transform cameraLocations;
    [SerializeField]
    private float sweepTime;

    private int cameraIndex;
    private ShPlayer player;
    [System.NonSerialized]
    public float defaultFOV;
    private float stopTime;
    [System.NonSerialized]
    public CameraMode cameraMode;
    private Vector2 goalRotation = Vector2.zero;
    private string screenshotFolder;
    private int screenshotCounter;

    /// <summary>
    /// Each effect uses its stored int when the key exists, with nonzero meaning on. Otherwise fog
    /// and occlusion default on, and bloom and sun shafts default off.
    /// </summary>
    public void ResetGraphics()
    {
        if (PlayerPrefs.HasKey(fogKey))
        {
            fogComponent.enabled = System.Convert.ToBoolean(PlayerPrefs.GetInt(fogKey));
        }
        else
        {
            fogComponent.enabled = true;
        }

        if (PlayerPrefs.HasKey(occlusionKey))
        {
            occlusionComponent.enabled = System.Convert.ToBoolean(PlayerPrefs.GetInt(occlusionKey));
        }
        else
        {
            occlusionComponent.enabled = true;
        }

        if (PlayerPrefs.HasKey(bloomKey))
        {
            bloomComponent.enabled = System.Convert.ToBoolean(PlayerPrefs.GetInt(bloomKey));
        }
        else
        {
            bloomComponent.enabled = false;
        }

        if (PlayerPrefs.HasKey(sunShaftsKey))
        {
            sunShaftsComponent.enabled = System.Convert.ToBoolean(PlayerPrefs.GetInt(sunShaftsKey));
        }
        else
        {
            sunShaftsComponent.enabled = false;
        }
    }

    public IEnumerator Screenshot()
    {
        // The folder and counter are set up on the first screenshot only; the counter starts at
        // the number of files already there, so with 3 files the next name is 3.png.
        if (screenshotFolder == null)
        {
            screenshotFolder = Application.dataPath;
            screenshotFolder += "/Screenshots";
            System.IO.Directory.CreateDirectory(screenshotFolder);
            screenshotCounter = System.IO.Directory.GetFiles(screenshotFolder).Length;
        }
        string filename = string.Format("{0}/{1}.png", screenshotFolder, screenshotCounter);
        // Raises quality for the capture: every effect except fog is on, with forward rendering
        // and 8x MSAA.
        fogComponent.enabled = false;
        occlusionComponent.enabled = true;
        bloomComponent.enabled = true;
        sunShaftsComponent.enabled = true;
        worldCamera.renderingPath = RenderingPath.Forward;
        worldCamera.allowMSAA = true;
        firstPersonCamera.allowMSAA = true;
        QualitySettings.antiAliasing = 8;
        // One frame lets the raised settings take effect; the capture, taken at the end of the
        // next frame, finishes before they are restored.
        yield return null;
        ScreenCapture.CaptureScreenshot(filename);
        yield return null;
        QualitySettings.antiAliasing = 0;
        firstPersonCamera.allowMSAA = false;
        worldCamera.allowMSAA = false;
        // MSAA and anti-aliasing go back to off rather than to earlier values, and the effects
        // return to their PlayerPrefs choices.
        worldCamera.renderingPath = RenderingPath.DeferredShading;
        ResetGraphics();
        ++screenshotCounter;
    }

    /// <summary>
    /// Adds dx to pitch and dy to yaw on the player's rotation transform, zeroes roll and clamps
    /// pitch to the active movable's viewAngleLimit.
    /// </summary>
    public void Orient(float dx, float dy)
    {
        Vector3 angles = player.GetRotationT().localEulerAngles;
        angles.x += dx;
        angles.y += dy;
        angles.z = 0f;

        float limit = player.ActiveMovable().viewAngleLimit;
        float otherLimit = 360f - limit;
        // Euler angles run 0 to 360. With a limit of 80, 100 clamps to 80 and 200 clamps to 280,
        // while 30 and 330 pass unchanged.
        if (angles.x > limit && angles.x < 180f)
        {
            angles.x = limit;
        }
        else if (angles.x < otherLimit && angles.x > 180f)
        {
            angles.x = otherLimit;
        }
        player.GetRotationT().localEulerAngles = angles;
    }

    public void GetMouseInput()
    {
        if (!player.manager.clManager.lockedCursor)
        {
            return;
        }

        // Turning scales with zoom: at half the default field of view, the same mouse motion turns
        // half as far.
        float ratio = worldCamera.fieldOfView / defaultFOV;
        Orient(Input.GetAxis("Mouse Y") * player.manager.vSensitivity * ratio, Input.GetAxis("Mouse X") * player.manager.hSensitivity * ratio);
    }

    public void ResetCamera()
    {
        if (cameraMode == CameraMode.FirstPerson)
        {
            // In first person the camera sits at the player's origin while the player is capable,
            // and at a fixed offset from the head bone otherwise. The transport's hideInterior is
            // switched off in first person and on in the other modes.
            if (player.IsCapable())
            {
                worldCameraT.SetParent(player.originT);
                worldCameraT.localPosition = Vector3.zero;
            }
            else
            {
                worldCameraT.SetParent(player.clPlayer.headBone);
                worldCameraT.localPosition = new Vector3(0f, 0.9f, 0f);
            }
            worldCameraT.localRotation = Quaternion.identity;

            if (player.curTransport && player.curTransport.clTransport.hideInterior)
            {
                player.curTransport.clTransport.hideInterior.SetActive(false);
            }
        }
        else
        {
            // Unparented so the free camera moves in world space.
            worldCameraT.SetParent(null);

            if (player.curTransport && player.curTransport.clTransport.hideInterior)
            {
                player.curTransport.clTransport.hideInterior.SetActive(true);
            }
        }
    }

    public void HandleCamera()
    {
        if (cameraMode != CameraMode.FirstPerson)
        {
            // The step is deltaTime times the distance to the head bone: 10 units away at 0.02 s
            // per frame moves 0.2 units.
            float moveDistance = Time.deltaTime * Vector3.Distance(worldCameraT.position, player.clPlayer.headBone.position);
            if (player.manager.GetKeyDown(Key.CameraUp))
            {
                worldCameraT.Translate(0f, moveDistance, 0f, Space.Self);
            }
            if (player.manager.GetKeyDown(Key.CameraDown))
            {
                worldCameraT.Translate(0f, -moveDistance, 0f, Space.Self);
            }
            if (player.manager.GetKeyDown(Key.CameraLeft))
            {
                worldCameraT.Translate(-moveDistance, 0f, 0f, Space.Self);
            }
            if (player.manager.GetKeyDown(Key.CameraRight))
            {
                worldCameraT.Translate(moveDistance, 0f, 0f, Space.Self);
            }
            if (player.manager.GetKeyDown(Key.CameraIn))
            {
                worldCameraT.Translate(0f, 0f, moveDistance, Space.Self);
            }
            if (player.manager.GetKeyDown(Key.CameraOut))
            {
                worldCameraT.Translate(0f, 0f, -moveDistance, Space.Self);
            }
            if (player.manager.GetKeyDown(Key.CameraZoomIn))
            {
                // Each step changes the field of view by its own size times deltaTime: 60 at 0.02
                // s becomes 58.8.
                worldCamera.fieldOfView -= Time.deltaTime * worldCamera.fieldOfView;
            }
            if (player.manager.GetKeyDown(Key.CameraZoomOut))
            {
                worldCamera.fieldOfView += Time.deltaTime * worldCamera.fieldOfView;
            }

            // Aims at the unoffset focus, slerping at 6 times deltaTime, so the turn lags behind
            // the target.
            Vector3 focus = GetFocus(false) - worldCameraT.position;
            worldCameraT.rotation = Quaternion.Slerp(worldCameraT.rotation, Quaternion.LookRotation(focus), Time.deltaTime * 6f);

            // Third person also pulls the camera in toward the offset focus: 10 away with a
            // distance of 7 moves 3 units, and a closer camera stays put.
            if (cameraMode == CameraMode.ThirdPerson)
            {
                float cameraDistance = GetCameraDistance();
                focus = GetFocus(true) - worldCameraT.position;
                if (focus.magnitude > cameraDistance)
                {
                    worldCameraT.position += focus.normalized * (focus.magnitude - cameraDistance);
                }
            }
        }
    }

    /// <summary>
    /// The focus is the transport origin when there is a transport and the head bone otherwise;
    /// offset adds a fixed height, larger for a transport.
    /// </summary>
    private Vector3 GetFocus(bool offset)
    {
        if (player.curTransport)
        {
            if (offset)
            {
                return player.curTransport.GetOrigin() + Vector3.up * 7f;
            }
            else
            {
                return player.curTransport.GetOrigin();
            }
        }
        else
        {
            if (offset)
            {
                return player.clPlayer.headBone.position + Vector3.up * 1.5f;
            }
            else
            {
                return player.clPlayer.headBone.position;
            }
        }
    }

    /// <summary>
    /// A transport sets the distance from frontOffset.z, so 2.5 gives 6; on foot it is 7.
    /// </summary>
    private float GetCameraDistance()
    {
        if (player.curTransport)
        {
            return player.curTransport.frontOffset.z * 2.4f;
        }
        else
        {
            return 7f;
        }
    }

    public void DestroyCameraLocations()
    {
        Destroy(cameraLocations.gameObject);
        cameraLocations = null;
    }

    public void StartClient()
    {
        // Stops the sweep coroutines before cameraLocations is destroyed, since they read it every
        // frame.
        worldCameraT.parent = null;
        StopAllCoroutines();
        foreach (Component comp in mainMenuComponents)
        {
            Destroy(comp);
        }
        mainMenuComponents = null;
        DestroyCameraLocations();
        // CancelZoom and GetMouseInput both use this value.
        defaultFOV = worldCamera.fieldOfView;
    }

    public void SetToPlayer(ShPlayer p)
    {
        player = p;
    }

    public void CycleCamera()
    {
        switch (cameraMode)
        {
            case CameraMode.FirstPerson:
                cameraMode = CameraMode.ThirdPerson;
                break;
            case CameraMode.ThirdPerson:
                cameraMode = CameraMode.Static;
                break;
            case CameraMode.Static:
                cameraMode = CameraMode.FirstPerson;
                break;
        }
        SetCamera(cameraMode);
    }

    /// <summary>
    /// Applies the mode to head and face wearables, skipping empty slots and pieces without a
    /// skinned mesh.
    /// </summary>
    private void SetHeadCastingMode(ShadowCastingMode mode)
    {
        ShWearable headWearable = player.curWearables[(int)WearableType.Head];
        if (headWearable && headWearable.skinnedMesh)
        {
            headWearable.skinnedMesh.shadowCastingMode = mode;
        }
        headWearable = player.curWearables[(int)WearableType.Face];
        if (headWearable && headWearable.skinnedMesh)
        {
            headWearable.skinnedMesh.shadowCastingMode = mode;
        }

    }
    
    public void SetCamera(CameraMode cameraMode)
    {
        // Runs under the previous mode, so leaving first person still resets the first-person
        // camera and zoom.
        CancelZoom();
        this.cameraMode = cameraMode;
        bool isFirstPerson = cameraMode == CameraMode.FirstPerson;
        ResetCamera();
        if (isFirstPerson)
        {
            // In first person the head pieces cast shadows without being drawn; in other modes
            // they are drawn without shadows.
            SetHeadCastingMode(ShadowCastingMode.ShadowsOnly);
        }
        else
        {
            SetHeadCastingMode(ShadowCastingMode.Off);
            if (cameraMode == CameraMode.Static)
            {
                // Static starts ahead of the active movable, 4 forward and 2 up from the offset
                // focus, plus one second of its current velocity.
                worldCameraT.position = GetFocus(true) + player.ActiveMovable().positionRB.velocity + player.ActiveMovable().GetPositionT().forward * 4f + player.ActiveMovable().GetPositionT().up * 2f;
            }
            else
            {
                worldCameraT.position = GetFocus(true) - player.ActiveMovable().GetPositionT().forward * GetCameraDistance();
            }
        }
        player.clPlayer.SetLayer(isFirstPerson);
        player.manager.clManager.HUD.Reset();
    }

    public void CancelZoom()
    {
        if (cameraMode == CameraMode.FirstPerson)
        {
            player.clPlayer.zoom = false;
            // Reattaches firstPersonT to the world camera at zero offset and restores both fields
            // of view to defaultFOV.
            firstPersonT.parent = worldCameraT;
            firstPersonT.localPosition = Vector3.zero;
            firstPersonT.localRotation = Quaternion.identity;
            worldCamera.fieldOfView = defaultFOV;
            firstPersonCamera.fieldOfView = defaultFOV;
        }
    }

    private IEnumerator ChangeCamera()
    {
        WaitForSeconds delay = new WaitForSeconds(0.1f);
        while (true)
        {
            // Holds each location for sweepTime seconds, checking every 0.1 seconds, then wraps to
            // the next child: with 4 children, index 3 goes to 0.
            stopTime = Time.time + sweepTime;
            while (Time.time < stopTime)
            {
                yield return delay;
            }
            cameraIndex = (cameraIndex + 1) % cameraLocations.childCount;
        }
    }

    private IEnumerator SweepDirection()
    {
        while (true)
        {
            yield return new WaitForEndOfFrame();

            // Every location child needs at least two children, the start and end of its sweep.
            Transform point1 = cameraLocations.GetChild(cameraIndex).GetChild(0);
            Transform point2 = cameraLocations.GetChild(cameraIndex).GetChild(1);

            // normalTime runs from 0 to 1 across the hold: with sweepTime 10 and 4 seconds left it
            // is 0.6. The 0.1 s check can let it pass 1 briefly, which Lerp and Slerp clamp.
            float normalTime = 1f - ((stopTime - Time.time) / sweepTime);
            worldCameraT.position = Vector3.Lerp(point1.position, point2.position, normalTime);
            worldCameraT.rotation = Quaternion.Slerp(point1.rotation, point2.rotation, normalTime);
        }
    }

    private void Awake()
    {
        StartCoroutine(ChangeCamera());
        StartCoroutine(SweepDirection());
    }

    public void ClearEffects()
    {
        foreach (CameraEffects effect in effects)
        {
            foreach (Behaviour effectComp in effect.behaviors)
            {
                effectComp.enabled = false;
            }
        }
    }

    public void StartCameraEffects(byte index)
    {
        // Stops every coroutine on this component before enabling the behaviours at index.
        // RandomOrient later disables player.currentEffect's behaviours, so index is expected to
        // equal it.
        StopAllCoroutines();
        foreach (Behaviour effectComp in effects[index].behaviors)
        {
            effectComp.enabled = true;
        }
        StartCoroutine(RandomOrient());
    }

    private IEnumerator RandomOrient()
    {
        StartCoroutine(RandomDirection());
        Vector2 randomDirection = Vector2.zero;
        // While the current effect stays active, eases the turn rate toward goalRotation each
        // frame and applies it through Orient, then switches that effect's behaviours off.
        while (player.effects[player.currentEffect].active)
        {
            randomDirection = Vector2.Lerp(randomDirection, goalRotation, Time.deltaTime);
            Orient(randomDirection.x, randomDirection.y);
            yield return null;
        }
        foreach (Behaviour effectComp in effects[player.currentEffect].behaviors)
        {
            effectComp.enabled = false;
        }
    }

    private IEnumerator RandomDirection()
    {
        WaitForSeconds delay = new WaitForSeconds(1f);
        while (player.effects[player.currentEffect].active)
        {
            // A new random target inside the unit circle is picked once a second.
            goalRotation = Random.insideUnitCircle;
            yield return delay;
        }
    }
}
