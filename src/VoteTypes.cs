/*
 * CheckVote validates and stores a target id, and EndVote acts on it using svManager.votedPlayers.
 * A mission vote needs a valid index, no running mission and at least 2 voters, who join the
 * mission; a kick needs a non-admin player who is not server-side.
 */
using UnityEngine;

public abstract class Vote
{
	protected int index;
	protected ShManager manager;
	public GameObject votePanelPrefab;

	public abstract bool CheckVote(int ID);
	public abstract void EndVote();

	public Vote(ShManager manager, int index, GameObject votePanelPrefab)
	{
		this.index = index;
		this.manager = manager;
		this.votePanelPrefab = votePanelPrefab;
	}
}
public class VoteMission : Vote
{
	private int ID;
	
	public VoteMission(ShManager manager, int index, GameObject votePanelPrefab) : base(manager, index, votePanelPrefab)
	{
	}
	public override bool CheckVote(int ID)
	{
		// ID is kept even when the check fails, so EndVote starts whichever mission was checked
		// last.
		this.ID = ID;
		return ID >= 0 && ID < manager.missions.Length && manager.svManager.curMission == null;
	}
	public override void EndVote()
	{
		// Start misson
		if(manager.svManager.votedPlayers.Count >= 2)
		{
			// Add voted players to mission players
			foreach (ShPlayer player in manager.svManager.votedPlayers)
			{
				manager.svManager.missionPlayers.Add(player);
			}
			manager.svManager.SetMission(ID);
		}
	}
}
public class VoteKick : Vote
{
	public ShPlayer player;

	public VoteKick(ShManager manager, int index, GameObject votePanelPrefab) : base(manager, index, votePanelPrefab)
	{
	}
	public override bool CheckVote(int ID)
	{
		player = manager.FindByID<ShPlayer>(ID);
		return player && !player.svPlayer.IsServerside() && !player.admin;
	}
	public override void EndVote()
	{
		// Needs over 3 voters and over half the players: e.g. with 10 players, 6 votes kick and 5
		// do not.
		if(player && manager.svManager.votedPlayers.Count > 3 && manager.svManager.votedPlayers.Count > manager.svManager.players.Count*0.5f)
		{
			manager.svManager.Kick(player.svPlayer.connection);
		}
	}
}
