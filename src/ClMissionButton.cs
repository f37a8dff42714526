/*
 * Shows one mission by name and offers a Start Vote action that calls StartVote on that mission.
 */
using UnityEngine;
using UnityEngine.UI;

public class ClMissionButton : ClButton {
    [SerializeField]
    Text missionLabel = default;
    [System.NonSerialized]
    public MissionInfo missionInfo = default;
    
    public override void RefreshActions() {
        base.RefreshActions();
        
        actions.Add(new Action("Start Vote", TrueTest, StartVoteAction));
    }
    
    public override void Initialize(ButtonInfo buttonInfo) {
        base.Initialize(buttonInfo);
        // The cast requires the info to be a MissionInfo.
        this.missionInfo = (MissionInfo)buttonInfo;
        missionLabel.text = missionInfo.mission.name;
    }
    
    protected void StartVoteAction() {
        missionInfo.mission.StartVote();
    }
}
