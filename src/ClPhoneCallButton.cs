/*
 * Shows a phone call entry labeled with the job name found in the manager's job list at the call's
 * job index. Its Call action sends that call.
 */
using UnityEngine;
using UnityEngine.UI;

public class ClPhoneCallButton : ClButton {
    [SerializeField]
    Text phoneCallLabel = default;
    [System.NonSerialized]
    public PhoneCallInfo phoneCallInfo = default;
    public override void RefreshActions() {
        base.RefreshActions();
        
        actions.Add(new Action("Call", TrueTest, CallAction));
    }
    
    public override void Initialize(ButtonInfo buttonInfo) {
        base.Initialize(buttonInfo);
        this.phoneCallInfo = (PhoneCallInfo)buttonInfo;
        phoneCallLabel.text = phoneCallInfo.manager.jobInfo[phoneCallInfo.phoneCall.jobIndex].jobName;
    }
    
    protected void CallAction() {
        phoneCallInfo.phoneCall.SendCall();
    }
}
