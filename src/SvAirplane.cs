/// <summary>
/// Server side of airplanes, using SvAircraft behaviour unchanged.
/// </summary>
public class SvAirplane : SvAircraft
{
}
