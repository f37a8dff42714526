/*
 * Shows one key binding as a function name and its bound key, and offers Remap and Set Default
 * actions. Bindings that are not editable get a non-interactable button.
 */
using UnityEngine;
using UnityEngine.UI;

public class ClControlButton : ClButton {
    [SerializeField]
    Text functionLabel = default;
    [SerializeField]
    Text keyLabel = default;
    ControlInfo controlInfo = default;
    
    public override void RefreshActions() {
        base.RefreshActions();
        
        actions.Add(new Action("Remap", TrueTest, RemapAction));
        actions.Add(new Action("Set Default", TrueTest, SetDefaultAction));
    }
    
    public override void Initialize(ButtonInfo buttonInfo) {
        base.Initialize(buttonInfo);
        // The base call has already built the actions; this cast requires the info to be a
        // ControlInfo.
        this.controlInfo = (ControlInfo)buttonInfo;
        functionLabel.text = controlInfo.keyInput.functionName;
        keyLabel.text = controlInfo.keyInput.key.ToString();
        if (!controlInfo.keyInput.editable) {
            button.interactable = false;
        }
    }
    
    /// <summary>
    /// Opens the controls menu's remap panel for this binding.
    /// </summary>
    protected void RemapAction() {
        ((ControlsMenu)buttonInfo.manager.clManager.currentMenu).RemapPanel(controlInfo.keyInput);
    }
    
    protected void SetDefaultAction() {
        ((ControlInfo)buttonInfo).keyInput.SetDefault(buttonInfo.manager.defaultMap);
        ((ControlsMenu)buttonInfo.manager.clManager.currentMenu).Refill();
    }
}
