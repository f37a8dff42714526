/// <summary>
/// Labels the vote with Kick and the username of the player with that ID.
/// </summary>
public class VoteKickPanel : VotePanel {

    public override void Initialize (ShManager manager, int index) {
        base.Initialize (manager, index);
        voteText.text = "Kick " + manager.FindByID<ShPlayer> (index).username;
    }

}
