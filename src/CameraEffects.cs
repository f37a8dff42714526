using System;
using UnityEngine;

/// <summary>
/// The camera behaviours one player effect turns on, indexed like the player's effects.
/// </summary>
[Serializable]
public class CameraEffects
{
    public Behaviour[] behaviors;
}
