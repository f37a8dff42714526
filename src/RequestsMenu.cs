/// <summary>
/// Lists one RequestInfo button per key-value pair of the local player's requests.
/// </summary>
public class RequestsMenu : ListMenu {

    public override void FillButtons (params object[] args) {
        foreach (var kv in manager.clManager.myPlayer.requests) {
            CreateButton (new RequestInfo (manager, contentPanel, kv.Key, kv.Value));
        }
    }

}
