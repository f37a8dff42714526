/*
 * Client side of a vault. It offers a Plant Bomb action to the local player and asks the server to
 * bomb the vault. It mirrors each state the server sends by moving the door through the shared
 * vault and switching the bomb model, beeping, alarm, explosion sound and particles.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ClVault : ClEntity
{
    [SerializeField]
    private ShVault vault = null;
    [SerializeField]
    private MeshRenderer bomb = null;
    [SerializeField]
    private AudioSource alarmSound = null;
    [SerializeField]
    private AudioSource beepSound = null;
    [SerializeField]
    private AudioSource bombSound = null;
    [SerializeField]
    private ParticleSystem explosionParticles = null;
    
    public override void RefreshActions()
    {
        base.RefreshActions();

        // The action is offered only while PlantBombTest passes; carrying it out only sends a
        // request, and the state change comes back from the server through ClSetVault.
        actions.Add(new Action("Plant Bomb", PlantBombTest, PlantBombAction));
    }

    public override void ClActivateEntity(NetworkReader reader)
    {
        base.ClActivateEntity(reader);
        // newAction false means a vault that is already open when it activates shows the open door
        // and alarm but replays no explosion.
        ClSetVault(reader.ReadByte(), false);
    }
    public void ClSetVault(byte vaultState, bool newAction)
    {
        vault.SetVault(vaultState);
        switch (vault.vaultState)
        {
            case ShVault.normal:
                bomb.enabled = false;
                if (beepSound.isPlaying) beepSound.Stop();
                if (alarmSound.isPlaying) alarmSound.Stop();
                break;
            case ShVault.bomb:
                bomb.enabled = true;
                if (!beepSound.isPlaying) beepSound.Play();
                if (alarmSound.isPlaying) alarmSound.Stop();
                break;
            case ShVault.open:
                bomb.enabled = false;
                if (newAction)
                {
                    explosionParticles.Play();
                    bombSound.Play();
                }
                if (beepSound.isPlaying) beepSound.Stop();
                if (!alarmSound.isPlaying) alarmSound.Play();
                break;
            default:
                break;
        }
    }

    protected bool PlantBombTest()
    {
        // Requires the vault to be in its normal state and the local player to hold at least one
        // bomb item.
        return (vault.vaultState == ShVault.normal && clManager.myPlayer.MyItemCount(entity.manager.bomb.index) > 0);
    }
    protected void PlantBombAction()
    {
        clManager.SendToServer(Channel.Reliable, (byte)Packets.BombVault, vault.ID);
    }
}
