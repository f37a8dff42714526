/*
 * Waits for one key press and assigns it to a KeyInput. Each frame it checks every KeyCode and
 * takes the first pressed one other than the left mouse button, then refills the controls menu and
 * destroys itself. Cancel destroys it without assigning a key.
 */
using System.Collections;
using UnityEngine;

public class RemapPanel : MonoBehaviour {

    private static KeyCode[] validKeyCodes;

    ControlsMenu controlsMenu;
    KeyInput keyInput;

    public void Cancel () {
        Destroy (gameObject);
    }

    void Start () {
        StartCoroutine (GetInput ());
    }

    public void Initialize (ControlsMenu controlsMenu, KeyInput keyInput) {
        this.controlsMenu = controlsMenu;
        this.keyInput = keyInput;
        if (validKeyCodes == null) {
            // Filled once and shared by all panels.
            validKeyCodes = (KeyCode[]) System.Enum.GetValues (typeof (KeyCode));
        }
    }

    IEnumerator GetInput () {
        while (true) {
            foreach (var validKeyCode in validKeyCodes) {
                if (Input.GetKeyDown (validKeyCode) && validKeyCode != KeyCode.Mouse0) {
                    keyInput.SetKey (validKeyCode);
                    controlsMenu.Refill ();
                    Cancel ();
                    yield break;
                }
            }
            yield return null;
        }
    }
}
