/*
 * Client-side entrance door that offers Enter while the local player is outside and not in a
 * transport. Choosing it sends this entrance's ID to the server. Subclasses narrow the test by
 * overriding EnterPlaceTest.
 */
using UnityEngine.Networking;

public class ClEntrance : ClDoor
{
    public ClEntrance() { }

    public override void RefreshActions()
    {
        base.RefreshActions();
        actions.Add(new Action("Enter", EnterPlaceTest, EnterPlaceAction));
    }

    protected virtual bool EnterPlaceTest()
    {
        return clManager.myPlayer.curTransport == null && clManager.myPlayer.IsOutside();
    }

    protected void EnterPlaceAction()
    {
        clManager.SendToServer(Channel.Reliable, (byte)Packets.EnterPlace, new object[] { entity.ID });
    }
}
