namespace RALSANIX.ASTS.Client
{
    /// <summary>
    /// A request kept by RequestsStore under its marker; the connection facade, which is not part
    /// of this code, would say what it holds.
    /// </summary>
    public class Request
    {
    }
}
