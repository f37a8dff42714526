/// <summary>
/// Boat client view; uses the transport engine, light and action behaviour unchanged.
/// </summary>
public class ClBoat : ClTransport
{
}
