/*
 * Client-side contact explosive that keeps the explosion behaviour it inherits unchanged.
 */
using UnityEngine;

public class ClContact : ClExplosion
{
    public ClContact() { }
}
