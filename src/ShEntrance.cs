/*
 * Shared entrance that holds references to its client and server entrance components.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ShEntrance : ShDoor
{
    public ClEntrance clEntrance;
    public SvEntrance svEntrance;

    public ShEntrance() { }
}
