/// <summary>
/// Gives a wearable item Put On and Take Off actions, each offered only when ButtonTest passes and
/// the button is unequipped or equipped respectively.
/// </summary>
public class ClWearable : ClItem
{
    [UnityEngine.SerializeField]
    protected ShWearable wearable;

    public override void RefreshActions()
    {
        base.RefreshActions();
        actions.Add(new Action("Put On", PutOnTest, PutOnAction));
        actions.Add(new Action("Take Off", TakeOffTest, TakeOffAction));
    }

    protected bool PutOnTest()
    {
        return ButtonTest() && buttonInfo.type == ButtonType.Unequipped;
    }

    protected bool TakeOffTest()
    {
        return ButtonTest() && buttonInfo.type == ButtonType.Equipped;
    }

    protected void PutOnAction()
    {
        buttonInfo.myPlayer.clPlayer.SendWearable(entity.index);
    }

    protected void TakeOffAction()
    {
        // Taking off is sent as putting on the manager's null wearable for the same slot, chosen
        // by this wearable's type as an integer index.
        buttonInfo.myPlayer.clPlayer.SendWearable(buttonInfo.manager.nullWearable[(int)wearable.type].index);
    }
}
