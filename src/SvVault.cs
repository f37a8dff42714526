/*
 * Server side of a vault. SvSetVault stores a state, starts the bomb timer or deals the blast, and
 * sends the state to local players. BombVault opens the vault after bombTimer and returns it to
 * normal two minutes later.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SvVault : SvEntity 
{
    [SerializeField]
    private ShVault vault = null;
    public float bombTimer = 5.0f;

    protected override void ActivateParameters()
    {
        // Three slots: the base method fills the ID and flag, and slot 2 carries the state byte
        // that ClVault reads.
        if (activateArgs == null) activateArgs = new object[3];

        activateArgs[2] = vault.vaultState;

        base.ActivateParameters();
    }

    public void SvSetVault(byte setting)
    {
        vault.SetVault(setting);
        if (setting == ShVault.bomb)
        {
            StartCoroutine(BombVault());
        }
        else if (setting == ShVault.open)
        {
            // A blast of range 12 and damage 400 that passes through walls and has no attacking
            // player.
            ExplosionDamage(12, 400, true, null);
        }

        SendToLocalPlayers(Channel.Reliable, ClPacket.SetVault, vault.ID, setting);
    }

    private IEnumerator BombVault()
    {   
        yield return new WaitForSeconds(bombTimer);

        SvSetVault(ShVault.open);

        yield return new WaitForSeconds(120.0f);
        
        SvSetVault(ShVault.normal);
    }
}
