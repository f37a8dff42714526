/*
 * Lists one offense with its crime name, time limit, jail time and fine. Its View Details action
 * shows, as two game messages, how long ago the crime was committed and when it expires.
 */
using UnityEngine;
using UnityEngine.UI;

public class ClCrimeButton : ClButton {
    [SerializeField]
    Text crimeLabel = default;
    [SerializeField]
    Text expirationLabel = default;
    [SerializeField]
    Text fineLabel = default;
    [SerializeField]
    Text jailtimeLabel = default;
    [System.NonSerialized]
    public CrimeInfo crimeInfo = default;
    
    public override void RefreshActions() {
        base.RefreshActions();
        
        actions.Add(new Action("View Details", TrueTest, ViewDetailsAction));
    }
    
    public override void Initialize(ButtonInfo buttonInfo) {
        base.Initialize(buttonInfo);
        this.crimeInfo = (CrimeInfo)buttonInfo;
        var offense = crimeInfo.offense;
        var crimeType = offense.GetCrime();
        crimeLabel.text = crimeType.crimeName;
        var time = System.TimeSpan.FromSeconds(crimeType.timeLimit);
        // Only the Minutes and Seconds parts are printed, so hours never appear: a 125-second
        // limit reads 02:05.
        expirationLabel.text = string.Format("{0:D2}:{1:D2}", time.Minutes, time.Seconds);
        // Jail time uses the same minutes:seconds format.
        time = System.TimeSpan.FromSeconds(crimeType.jailtime);
        jailtimeLabel.text = string.Format("{0:D2}:{1:D2}", time.Minutes, time.Seconds);
        fineLabel.text = crimeType.fine.ToString();
    }
    
    protected void ViewDetailsAction() {
        var offense = crimeInfo.offense;
        //Commited
        var time = System.TimeSpan.FromSeconds((offense.GetCrime().timeLimit - offense.GetTimeLeft()));
        string formatted = string.Format("{0:D2}:{1:D2}:{2:D2}", time.Hours, time.Minutes, time.Seconds);
        buttonInfo.manager.clManager.ShowGameMessage("Commited " + formatted + " ago");
        //Expires
        time = System.TimeSpan.FromSeconds(offense.GetTimeLeft());
        formatted = string.Format("{0:D2}:{1:D2}:{2:D2}", time.Hours, time.Minutes, time.Seconds);
        buttonInfo.manager.clManager.ShowGameMessage("Expires in " + formatted + " (if not arrested)");
    }
}
