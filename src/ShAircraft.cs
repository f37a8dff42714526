/*
 * Shared base for airplane and helicopter physics; adds nothing to ShTransport.
 */
using UnityEngine;

public abstract class ShAircraft : ShTransport
{
}
