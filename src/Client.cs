namespace RALSANIX.ASTS.Client
{
    /// <summary>
    /// Stand-in for the connection facade, which calls the exchange's native library and is not
    /// part of this code: here it only names the connection a parser belongs to.
    /// </summary>
    public sealed class Client
    {
    }
}
