/// <summary>
/// Shows the jail's white and black scores in two UI text fields and keeps the linked ShJail's
/// stored scores in step with what it displays. On activation it reads both score bytes after the
/// base entity data, stores them on ShJail and then displays them.
/// </summary>
public class ClJail : ClEntity
{
    [UnityEngine.SerializeField]
    private ShJail jail;
    [UnityEngine.SerializeField]
    private UnityEngine.UI.Text whiteScoreText;
    [UnityEngine.SerializeField]
    private UnityEngine.UI.Text blackScoreText;
    [UnityEngine.SerializeField]
    private Goal[] goalScripts;

    public void SetScores(byte whiteScore, byte blackScore)
    {
        whiteScoreText.text = whiteScore.ToString();
        blackScoreText.text = blackScore.ToString();
    }

    public override void Initialize()
    {
        base.Initialize();
        // Every Goal component listed here is destroyed and the array is dropped, so this side
        // keeps no Goal scripts after Initialize.
        foreach (Goal goal in goalScripts)
        {
            UnityEngine.Object.Destroy(goal);
        }
        goalScripts = null;
    }

    public override void ClActivateEntity(UnityEngine.Networking.NetworkReader reader)
    {
        base.ClActivateEntity(reader);
        // The two bytes must be read white first, then black, after base.ClActivateEntity has
        // consumed its own data; swapping them would show each team the other's score.
        jail.whiteScore = reader.ReadByte();
        jail.blackScore = reader.ReadByte();
        SetScores(jail.whiteScore, jail.blackScore);
    }
}
