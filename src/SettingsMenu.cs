/*
 * Edits mouse sensitivity, volume, four camera effects and the screen resolution. Initialize
 * copies the current values into the fields, FillButtons adds resolution buttons, and Confirm
 * applies the fields, stores them in PlayerPrefs and closes the menu.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class SettingsMenu : ListMenu {

    // Interface

    [SerializeField] InputField hSensitivityField;
    [SerializeField] InputField vSensitivityField;
    [SerializeField] InputField volumeField;
    [SerializeField] Toggle fogToggle;
    [SerializeField] Toggle occlusionToggle;
    [SerializeField] Toggle bloomToggle;
    [SerializeField] Toggle sunShaftsToggle;

    public override void Initialize (ShManager manager, params object[] args) {
        base.Initialize (manager, args);

        hSensitivityField.text = manager.hSensitivity.ToString ();
        vSensitivityField.text = manager.vSensitivity.ToString ();
        // ToString here and the float.TryParse calls in Confirm both use the current culture, so a
        // value shown here parses back unchanged.
        volumeField.text = AudioListener.volume.ToString ();
        fogToggle.isOn = manager.mainCamera.fogComponent.enabled;
        occlusionToggle.isOn = manager.mainCamera.occlusionComponent.enabled;
        bloomToggle.isOn = manager.mainCamera.bloomComponent.enabled;
        sunShaftsToggle.isOn = manager.mainCamera.sunShaftsComponent.enabled;
    }

    public override void FillButtons (params object[] args) {
        foreach (Resolution resolution in Screen.resolutions) {
            // Adds two buttons per resolution, one with the last flag true and one with it false.
            CreateButton (new ResolutionInfo (manager, contentPanel, resolution.width, resolution.height, resolution.refreshRate, true));
            CreateButton (new ResolutionInfo (manager, contentPanel, resolution.width, resolution.height, resolution.refreshRate, false));
        }
    }

    /// <summary>
    /// Waits one frame before calling Refill, so the rebuild happens on the next frame rather than
    /// in the caller's frame.
    /// </summary>
    public IEnumerator DelayedRefill () {
        yield return null;
        Refill ();
    }

    public void Confirm () {
        float sensitivity;
        // Text that does not parse leaves the setting and its stored value unchanged, with no
        // message; for example, abc keeps the old sensitivity.
        if (float.TryParse (hSensitivityField.text, out sensitivity)) {
            manager.hSensitivity = sensitivity;
            PlayerPrefs.SetFloat (manager.hSensitivityKey, manager.hSensitivity);
        }
        if (float.TryParse (vSensitivityField.text, out sensitivity)) {
            manager.vSensitivity = sensitivity;
            PlayerPrefs.SetFloat (manager.vSensitivityKey, manager.vSensitivity);
        }
        float volume;
        if (float.TryParse (volumeField.text, out volume)) {
            AudioListener.volume = volume;
            PlayerPrefs.SetFloat (manager.volumeKey, AudioListener.volume);
        }
        manager.mainCamera.fogComponent.enabled = fogToggle.isOn;
        // Toggles are always applied and stored as 1 for on and 0 for off.
        PlayerPrefs.SetInt (manager.mainCamera.fogKey, Convert.ToInt32 (fogToggle.isOn));
        manager.mainCamera.occlusionComponent.enabled = occlusionToggle.isOn;
        PlayerPrefs.SetInt (manager.mainCamera.occlusionKey, Convert.ToInt32 (occlusionToggle.isOn));
        manager.mainCamera.bloomComponent.enabled = bloomToggle.isOn;
        PlayerPrefs.SetInt (manager.mainCamera.bloomKey, Convert.ToInt32 (bloomToggle.isOn));
        manager.mainCamera.sunShaftsComponent.enabled = sunShaftsToggle.isOn;
        PlayerPrefs.SetInt (manager.mainCamera.sunShaftsKey, Convert.ToInt32 (sunShaftsToggle.isOn));
        // Writes the stored preferences to disk before the menu closes.
        PlayerPrefs.Save ();
        CloseMenu ();
    }

}
