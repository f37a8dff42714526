/*
 * Vote-started missions run by the server: Mission keeps the manager, index and name and asks for
 * a vote, and BattleRoyale respawns mission players, adds a death zone subscribed to them, drops
 * players as they die and rewards the last one left. EnterMission must run before UpdateMission or
 * ExitMission, which use the zone it creates.
 */
using UnityEngine;
using Opus;
using System.Collections.Generic;

public abstract class Mission
{
	protected ShManager manager;
	public int index;
	public string name;

	public abstract void EnterMission();
	public abstract void UpdateMission();

	public Mission(ShManager manager, int index, string name)
	{
		this.index = index;
		this.manager = manager;
		this.name = name;
	}
	public void StartVote()
	{
		manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.StartVote, VoteIndex.Mission, index);
		manager.clManager.CloseCurrentMenu();
	}
	public virtual void ExitMission()
	{
		// Reset mission variables
		manager.svManager.missionPlayers.Clear();
	}
}
public class BattleRoyale : Mission
{
	private ShEntity deathZone;
	private int lastCount;

	public BattleRoyale(ShManager manager, byte index, string name) : base(manager, index, name)
	{
	}
	/// <summary>
	/// Remembers the count so UpdateMission only broadcasts changes.
	/// </summary>
	private void SendCount(int count)
	{
		lastCount = count;
		deathZone.svEntity.SendToAllOthers(Channel.Reliable, ClPacket.CounterUpdate, count);
	}
	public override void EnterMission()
	{
		// Move mission players to random spawn points
		foreach (ShPlayer player in manager.svManager.missionPlayers)
		{
			Transform spawnTransform = manager.GetRandomSpawn();
			player.svPlayer.SvReset(spawnTransform.position, spawnTransform.rotation, 0);
		}
		Bounds bounds = manager.bounds;
		// Random point inside the map bounds on x and z, at height 0.
		Vector3 spawnPosition = new Vector3(Random.Range(bounds.min.x, bounds.max.x), 0, Random.Range(bounds.min.z, bounds.max.z));
		deathZone = manager.svManager.AddNewEntity(manager.deathZonePrefab, manager.svManager.missionPlayers, spawnPosition, Quaternion.identity);
		SendCount(deathZone.svEntity.subscribedPlayers.Count);
	}
	public override void UpdateMission()
	{
		// Dead players are gathered first and removed in a second loop, so subscribedPlayers is
		// not changed while it is being enumerated.
		List<ShPlayer> removePlayers = new List<ShPlayer>();
		foreach (ShPlayer player in deathZone.svEntity.subscribedPlayers)
		{
			if(player.IsDead()) removePlayers.Add(player);
		}
		foreach(ShPlayer player in removePlayers)
		{
			deathZone.svEntity.RemoveSubscribedPlayer(player);
		}
		// E.g. going from 3 to 2 survivors resends the count 2, while going from 2 to 1 rewards
		// the survivor and ends the mission.
		if(deathZone.svEntity.subscribedPlayers.Count != lastCount)
		{
			//Means mission is over
			if(deathZone.svEntity.subscribedPlayers.Count <= 1)
			{
				//Reward the winner
				foreach(ShPlayer player in deathZone.svEntity.subscribedPlayers)
				{
					player.svEntity.SendToAll(Channel.Unsequenced, ClPacket.GameMessage, player.username + " has won Battle Royale!"); 
					player.TransferMoney(DeltaInv.AddToMe, 3000, true);
					// Only the first remaining player is rewarded; if none remain, the mission
					// still ends with no winner.
					break;
				}
				manager.svManager.curMission = null;
			}
			else
			{
				SendCount(deathZone.svEntity.subscribedPlayers.Count);
			}
		}
	}
	/// <summary>
	/// Clears the player list, resets every client's counter to 0 and removes the zone.
	/// </summary>
	public override void ExitMission()
	{
		base.ExitMission();
		SendCount(0);
		deathZone.Destroy();
	}
}
