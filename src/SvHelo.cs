/// <summary>
/// Server side of helicopters, using SvAircraft behaviour unchanged.
/// </summary>
public class SvHelo : SvAircraft
{

}
