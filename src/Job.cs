/*
 * Base for a player's job: Initialize binds the player, its JobInfo and its index, and the virtual
 * hooks that subclasses override all read those fields, so Initialize must come first. By default
 * the client shows the job name and description, the spawn rate comes from JobInfo, and the AI
 * resets to the Waypoint state.
 */
using UnityEngine;

public class Job
{

    protected ShPlayer player;
    public JobInfo info;
    public byte jobIndex;

    public void Initialize(ShPlayer player, JobInfo info, byte jobIndex)
    {
        this.player = player;
        this.info = info;
        this.jobIndex = jobIndex;
    }

    /// <summary>
    /// This only gets called on the server.
    /// </summary>
    public virtual void ServerCoroutine()
    {
    }

    public virtual void SetJobClient()
    {
        player.manager.clManager.ShowGameMessage("You are now a " + info.jobName);
        player.manager.clManager.ShowGameMessage(info.jobDescription);
    }

    public virtual void SetJobServer()
    {
    }

    public virtual void RemoveJobServer()
    {
    }

    public virtual float GetSpawnRate()
    {
        return info.spawnRate;
    }

    public virtual void ResetJobAI()
    {
        // Criminal.ServerCoroutine only acts in the Waypoint state set here.
        player.svPlayer.SetState(StateIndex.Waypoint);
    }

}
