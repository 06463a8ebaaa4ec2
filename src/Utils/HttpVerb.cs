namespace TordaVel.Utils
{
    public enum HttpVerb
    {
        GET,
        POST
    }
}
