/// <summary>
/// Runs the jail ball game and the prison-break check. ScoredGoal credits the team opposite the
/// goal that was hit. When either score reaches maxGoals, it pays the winning side's prisoners
/// found in local sectors and zeroes both scores. Every counted goal then sends the scores to local
/// players and resets the ball. OnTriggerExit resets a ball that leaves the trigger and penalizes
/// prisoners who leave it.
/// </summary>
public class SvJail : SvEntity
{
    [UnityEngine.SerializeField]
    private ShJail jail;

    [UnityEngine.SerializeField]
    private UnityEngine.GameObject whiteGoal;
    [UnityEngine.SerializeField]
    private UnityEngine.GameObject blackGoal;

    [UnityEngine.SerializeField]
    private UnityEngine.Transform ballSpawn;
    public UnityEngine.Transform jailSpawn;

    public ShPhysical ball;

    public UnityEngine.GameObject informationCanvasObject;

    private int maxGoals = 3;

    /// <summary>
    /// All parameters to update client with.
    /// </summary>
    protected override void ActivateParameters()
    {
        // Slots 2 and 3 carry the white and black scores; the array is created with four slots
        // only when none exists yet.
        if (activateArgs == null)
        {
            activateArgs = new object[4];
        }
        activateArgs[2] = jail.whiteScore;
        activateArgs[3] = jail.blackScore;
        base.ActivateParameters();
    }

    /// <summary>
    /// Returns the ball to its initial position.
    /// </summary>
    public void ResetBall()
    {
        ball.svPhysical.SvRelocate(ballSpawn);
    }

    public void ScoredGoal(UnityEngine.GameObject goal)
    {
        if (goal == whiteGoal)
        {
            jail.blackScore++;
        }
        else if (goal == blackGoal)
        {
            jail.whiteScore++;
        }
        else
        {
            // Objects other than the two goals change no score, send nothing and leave the ball
            // where it is.
            return;
        }
        if (jail.whiteScore >= maxGoals || jail.blackScore >= maxGoals)
        {
            // With maxGoals 3 and scores at 2 to 2, a ball into whiteGoal raises black to 3, so
            // blackWon is true. Black prisoners get 150 each, then both scores reset and 0 to 0 is
            // sent.
            bool blackWon = goal == whiteGoal;
            foreach (Sector sector in localSectors)
            {
                foreach (ShEntity entity in sector.centered)
                {
                    ShPlayer player = entity as ShPlayer;
                    if (player && player.IsPrisoner() && player.IsBlack() == blackWon)
                    {
                        player.TransferMoney(DeltaInv.AddToMe, 150, true);
                    }
                }
            }
            jail.whiteScore = 0;
            jail.blackScore = 0;
        }
        SendToLocalPlayers(Channel.Reliable, ClPacket.JailScores, jail.ID, jail.whiteScore, jail.blackScore);
        ResetBall();
    }

    protected void OnTriggerExit(UnityEngine.Collider other)
    {
        if (isActiveAndEnabled)
        {
            // Only the ball's first collider counts as the ball leaving.
            if (other == ball.colliders[0])
            {
                ResetBall();
            }
            else
            {
                ShPlayer player = other.GetComponent<ShPlayer>();
                // Only living, non-server-side prisoners are charged: they get a prison-break
                // crime, a job reset and a stop-timer packet.
                if (player && !player.svPlayer.IsServerside() && player.IsPrisoner() && !player.IsDead())
                {
                    player.svPlayer.SvAddCrime(CrimeIndex.PrisonBreak);
                    player.svPlayer.SvResetJob(false);
                    player.svPlayer.SendToSelf(Channel.Reliable, ClPacket.StopTimer);
                }
            }
        }
    }
}
