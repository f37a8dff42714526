/*
 * Sends a parsed timescale to the server and closes; text that does not parse leaves the menu open
 * and sends nothing.
 */
using UnityEngine.UI;

public class TimescaleMenu : Menu {

    public InputField inputField;

    public void SendTimescale () {
        float timescale;
        if (float.TryParse (inputField.text, out timescale)) {
            manager.clManager.SendToServer (Channel.Reliable, (byte) Packets.Timescale, timescale);
            CloseMenu ();
        }
    }

}
