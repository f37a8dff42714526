/// <summary>
/// Lists one PhoneCallInfo button in contentPanel for each entry of manager.phoneCalls.
/// </summary>
public class PhoneMenu : ListMenu {

    public override void FillButtons (params object[] args) {
        foreach (var phoneCall in manager.phoneCalls) {
            CreateButton (new PhoneCallInfo (manager, contentPanel, phoneCall));
        }
    }

}
