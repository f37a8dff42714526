/*
 * Shows one player's ID, name and job, and offers actions that each send a packet with that
 * player's ID to the server. Vote Kick always passes its test. Kick, Ban, Arrest, Teleport and
 * Remove Job pass only when the local player is an admin and the row belongs to someone else. The
 * local player's row is colored yellow, and a row whose job index is 9 is colored red.
 */
using UnityEngine;
using UnityEngine.UI;

public class ClPlayerButton : ClButton {
    [SerializeField]
    Text IDLabel = default;
    [SerializeField]
    Text nameLabel = default;
    [SerializeField]
    Text jobLabel = default;
    public PlayerInfo playerInfo;
    
    public override void RefreshActions() {
        base.RefreshActions();
        
        actions.Add(new Action("Vote Kick", TrueTest, VoteKickAction));
        actions.Add(new Action("Kick", AdminTest, KickAction));
        actions.Add(new Action("Ban", AdminTest, BanAction));
        actions.Add(new Action("Arrest", AdminTest, ArrestAction));
        actions.Add(new Action("Teleport", AdminTest, TeleportAction));
        actions.Add(new Action("Remove Job", AdminTest, RemoveJobAction));
    }
    
    public override void Initialize(ButtonInfo buttonInfo) {
        base.Initialize(buttonInfo);
        this.playerInfo = (PlayerInfo)buttonInfo;
        IDLabel.text = playerInfo.player.ID.ToString();
        nameLabel.text = playerInfo.player.username;
        jobLabel.text = playerInfo.player.job.info.jobName;
        // The local player check comes first, so the player's own row stays yellow whatever its
        // job.
        if (playerInfo.player == playerInfo.manager.clManager.myPlayer) {
            ColorPlayer(Color.yellow);
        } else if (playerInfo.player.job.jobIndex == 9) {//Criminal
            ColorPlayer(Color.red);
        }
    }
    
    void ColorPlayer(Color color) {
        // The chained assignment gives all three labels the same color.
        IDLabel.color = nameLabel.color = jobLabel.color = color;
    }
    
    protected bool AdminTest() {
        // The second condition stops admins from acting on their own row.
        return buttonInfo.manager.clManager.myPlayer.admin && playerInfo.player != buttonInfo.manager.clManager.myPlayer;
    }
    
    protected void VoteKickAction() {
        // The vote packet carries the vote kind before the target ID.
        buttonInfo.manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.StartVote, new object[] { VoteIndex.Kick, playerInfo.player.ID });
    }
    
    protected void KickAction() {
        buttonInfo.manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.Kick, new object[] { playerInfo.player.ID });
    }
    
    protected void BanAction() {
        buttonInfo.manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.Ban, new object[] { playerInfo.player.ID });
    }
    
    protected void ArrestAction() {
        buttonInfo.manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.Arrest, new object[] { playerInfo.player.ID });
    }
    
    protected void TeleportAction() {
        buttonInfo.manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.Teleport, new object[] { playerInfo.player.ID });
    }
    
    protected void RemoveJobAction() {
        buttonInfo.manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.RemoveJob, new object[] { playerInfo.player.ID });
    }
}
