using UnityEngine;

public class PauseMenu : Menu {
    // Interface
    [SerializeField] GameObject controlsMenu;
    [SerializeField] GameObject settingsMenu;

    public void Disconnect () {
        manager.clManager.DisconnectSelf ();
    }

    /// <summary>
    /// Sends only the Suicide packet, with no payload, over the reliable channel.
    /// </summary>
    public void Suicide () {
        manager.clManager.SendToServer (Channel.Reliable, (byte) Packets.Suicide);
    }

    public void Controls () {
        manager.clManager.ShowMenu (controlsMenu);
    }

    public void Settings () {
        manager.clManager.ShowMenu (settingsMenu);
    }

}
