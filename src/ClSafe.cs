/// <summary>
/// Adds a Rob action that sends a reliable Rob packet carrying this entity's ID through clManager.
/// </summary>
public class ClSafe : ClEntity
{
    public override void RefreshActions()
    {
        base.RefreshActions();
        actions.Add(new Action("Rob", TrueTest, RobAction));
    }

    protected void RobAction()
    {
        clManager.SendToServer(Channel.Reliable, (byte)Packets.Rob, entity.ID);
    }
}
