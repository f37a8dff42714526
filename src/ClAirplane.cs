/// <summary>
/// Airplane client view; adds nothing to the aircraft rotor and engine effects.
/// </summary>
public class ClAirplane : ClAircraft
{
}
