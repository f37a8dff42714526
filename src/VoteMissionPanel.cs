/// <summary>
/// Labels the vote with the name of the mission at that index.
/// </summary>
public class VoteMissionPanel : VotePanel {

    public override void Initialize (ShManager manager, int index) {
        base.Initialize (manager, index);
        voteText.text = manager.missions[index].name;
    }

}
