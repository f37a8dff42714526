/*
 * Shows one server's name, player count, player limit, status and ping, and keeps the list sorted
 * by ping. Its Join Server action closes the current menu and connects to the server's stored
 * address.
 */
using UnityEngine;
using UnityEngine.UI;

public class ClServerButton : ClButton {
    [SerializeField]
    Text serverNameLabel = default;
    [SerializeField]
    Text playersLabel = default;
    [SerializeField]
    Text maxLabel = default;
    [SerializeField]
    Text statusLabel = default;
    [SerializeField]
    Text pingLabel = default;
    ServerInfo serverInfo = default;
    
    public override void RefreshActions() {
        base.RefreshActions();
        
        actions.Add(new Action("Join Server", TrueTest, JoinServerAction));
    }
    
    public override void Initialize(ButtonInfo buttonInfo) {
        base.Initialize(buttonInfo);
        this.serverInfo = (ServerInfo)buttonInfo;
        serverNameLabel.text = serverInfo.serverName;
        playersLabel.text = serverInfo.players.ToString();
        maxLabel.text = serverInfo.max.ToString();
        statusLabel.text = serverInfo.status;
        pingLabel.text = serverInfo.ping.ToString();
        //Set Position by Ping
        int position = 0;
        // Inserts before the first server button whose ping is equal or higher. Siblings without a
        // server button are passed over but still counted: pings 20, 50, 90 and a new ping of 60
        // give position 2.
        foreach (Transform item in buttonInfo.parent) {
            ClServerButton csb = item.GetComponent<ClServerButton>();
            if (csb && csb.serverInfo.ping >= serverInfo.ping) {
                break;
            }
            position++;
        }
        buttonTransform.SetSiblingIndex(position);
    }
    
    protected void JoinServerAction() {
        // The menu is closed first; the stored address is then used to connect.
        buttonInfo.manager.clManager.DestroyCurrentMenu();
        string address = serverInfo.address;
        buttonInfo.manager.clManager.ConnectToServer(address);
    }
}
