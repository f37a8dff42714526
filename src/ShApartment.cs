/*
 * Shared apartment entrance that holds a reference to its server-side apartment component.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ShApartment : ShEntrance
{
    public SvApartment svApartment;

    public ShApartment() { }
}
