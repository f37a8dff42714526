/*
 * Client-side exit door, the mirror of the entrance. Exit appears only while the local player is
 * inside and not in a transport, and it sends this exit's ID to the server in an exit-place
 * packet.
 */
using UnityEngine.Networking;

public class ClExit : ClDoor
{
    public ClExit() { }

    public override void RefreshActions()
    {
        base.RefreshActions();
        actions.Add(new Action("Exit", ExitPlaceTest, ExitPlaceAction));
    }

    protected bool ExitPlaceTest()
    {
        return clManager.myPlayer.curTransport == null && !clManager.myPlayer.IsOutside();
    }

    protected void ExitPlaceAction()
    {
        clManager.SendToServer(Channel.Reliable, (byte)Packets.ExitPlace, new object[] { entity.ID });
    }
}
