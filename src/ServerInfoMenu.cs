/*
 * Shows the text passed as the first Initialize argument, which must be a string.
 */
using UnityEngine;
using UnityEngine.UI;

public class ServerInfoMenu : Menu {
    // Interface
    [SerializeField] Text infoText;

    public override void Initialize (ShManager manager, params object[] args) {
        base.Initialize (manager, args);

        infoText.text = (string) args[0];
    }
}
