/*
 * Declares no members of its own; all behavior comes from ClUsable.
 */
using UnityEngine;

public class ClPhone : ClUsable
{
}
