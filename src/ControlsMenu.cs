/*
 * Lists one ControlInfo button per key input and opens at most one remap panel at a time. Bindings
 * are written to PlayerPrefs on Confirm and after restoring defaults.
 */
using UnityEngine;

public class ControlsMenu : ListMenu
{
    [SerializeField]
    private GameObject remapPanel;

    private RemapPanel currentRemapPanel;

    public override void FillButtons(params object[] args)
    {
        foreach (KeyInput keyInput in manager.keyInput)
        {
            CreateButton(new ControlInfo(manager, contentPanel, keyInput));
        }
    }

    public void RemapPanel(KeyInput keyInput)
    {
        // An existing remap panel blocks a second one; this check passes again once that panel's
        // object is destroyed, since Unity objects then compare as false.
        if (!currentRemapPanel)
        {
            GameObject remapPanelObject = Instantiate(remapPanel, transform, false);
            currentRemapPanel = remapPanelObject.GetComponent<RemapPanel>();
            currentRemapPanel.Initialize(this, keyInput);
        }
    }

    public void Confirm()
    {
        PlayerPrefs.Save();
        CloseMenu();
    }

    public void Defaults()
    {
        foreach (KeyInput keyInput in manager.keyInput)
        {
            keyInput.SetDefault(manager.defaultMap);
        }
        PlayerPrefs.Save();
        // Rebuilds the buttons so they show the restored bindings.
        Refill();
    }
}
