/*
 * Declares no members of its own; all behavior comes from ClHitscan.
 */
using UnityEngine;

public class ClHealer : ClHitscan
{
}
