/// <summary>
/// Lists one RequestItemInfo button in contentPanel per entry of manager.requestItems.
/// </summary>
public class RequestItemsMenu : ListMenu {

    public override void FillButtons (params object[] args) {
        foreach (var requestItem in manager.requestItems) {
            CreateButton (new RequestItemInfo (manager, contentPanel, requestItem));
        }
    }

}
