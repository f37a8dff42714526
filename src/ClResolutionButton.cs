/*
 * Shows one screen mode's width, height, refresh rate and fullscreen flag, and offers Set
 * Resolution to apply it. The button for the mode currently in use is made non-interactable. After
 * a mode is applied, the settings menu refills on a delay to redraw the list.
 */
using UnityEngine;
using UnityEngine.UI;

public class ClResolutionButton : ClButton {
    [SerializeField]
    Text widthLabel = default;
    [SerializeField]
    Text heightLabel = default;
    [SerializeField]
    Text refreshLabel = default;
    [SerializeField]
    Text fullscreenLabel = default;
    ResolutionInfo resolutionInfo = default;
    
    public override void RefreshActions() {
        base.RefreshActions();
        
        actions.Add(new Action("Set Resolution", TrueTest, SetResolutionAction));
    }
    
    public override void Initialize(ButtonInfo buttonInfo) {
        base.Initialize(buttonInfo);
        this.resolutionInfo = (ResolutionInfo)buttonInfo;
        widthLabel.text = resolutionInfo.width.ToString();
        heightLabel.text = resolutionInfo.height.ToString();
        refreshLabel.text = resolutionInfo.refreshRate.ToString();
        fullscreenLabel.text = resolutionInfo.fullscreen.ToString();
        // All four values must match the current screen, so a mode that differs only in refresh
        // rate or fullscreen stays clickable.
        if (resolutionInfo.width == Screen.width && resolutionInfo.height == Screen.height) {
            if (resolutionInfo.refreshRate == Screen.currentResolution.refreshRate && resolutionInfo.fullscreen == Screen.fullScreen) {
                button.interactable = false;
            }
        }
    }
    
    protected void SetResolutionAction() {
        // Only the size and the fullscreen flag are passed to Screen.SetResolution.
        Screen.SetResolution(resolutionInfo.width, resolutionInfo.height, resolutionInfo.fullscreen);
        StartCoroutine((resolutionInfo.manager.clManager.currentMenu as SettingsMenu).DelayedRefill());//Needed because unity doesn't deal with Screen.currentResolution instantly
    }
}
