/*
 * Shared contact explosive that keeps the explosion behaviour it inherits unchanged.
 */
using UnityEngine;

public class ShContact : ShExplosion
{
    public ShContact() { }
}
