// A tuple for BuyerType
public sealed class BuyerType
{
    public System.Type type;
    public string buyMessage;

    /// <summary>
    /// Stores both arguments as given; neither is checked for null.
    /// </summary>
    public BuyerType(System.Type type, string buyMessage)
    {
        this.type = type;
        this.buyMessage = buyMessage;
    }
}
