/// <summary>
/// Job with no behaviour of its own; every hook keeps Job's defaults.
/// </summary>
public class Citizen : Job
{

    public Citizen()
    {
    }

}
