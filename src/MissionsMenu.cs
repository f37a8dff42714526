/// <summary>
/// Lists one MissionInfo button per entry of manager.missions, in collection order.
/// </summary>
public class MissionsMenu : ListMenu {

    public override void FillButtons (params object[] args) {
        foreach (var mission in manager.missions) {
            CreateButton (new MissionInfo (manager, contentPanel, mission));
        }
    }

}
