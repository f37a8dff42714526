/// <summary>
/// Helicopter client view; inherits rotor spinning and engine effects from ClAircraft.
/// </summary>
public class ClHelo : ClAircraft
{

}
