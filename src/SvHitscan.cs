/*
 * Abstract and empty; SvExtinguisher, SvHealer, SvRetainer and SvWeapon derive from it.
 */
using UnityEngine;

public abstract class SvHitscan : SvUsable
{

}
