/*
 * Abstract shared door that holds its server component and a spawn point transform.
 */
using UnityEngine;

public abstract class ShDoor : ShEntity
{
    public SvDoor svDoor;
    public Transform spawnPoint;

    protected ShDoor() { }
}
