/*
 * Shared vault state used by both sides. It keeps the current state value, and SetVault swings the
 * door open or puts it back; any state other than open restores the door.
 */
using UnityEngine;

public class ShVault : ShEntity
{
    public ClVault clVault;
    public SvVault svVault;

    public const byte normal = 1;
    public const byte bomb = 2;
    public const byte open = 0;

    [System.NonSerialized]
    public byte vaultState = normal;
    [SerializeField]
    protected Transform vaultTransform = null;

    public void SetVault(byte newState)
    {
        vaultState = newState;

        if (newState == ShVault.open)
        {
            // Open moves the door by (1, 0, -1) and tilts it 90 degrees about X.
            vaultTransform.localPosition = Vector3.right - Vector3.forward;
            vaultTransform.localRotation = Quaternion.Euler(90, 0, 0);
        }
        else
        {
            vaultTransform.localPosition = Vector3.zero;
            vaultTransform.localRotation = Quaternion.identity;
        }
    }
}
