namespace Renrenex.Json
{
    /// <summary>
    /// Marks a change-tracking proxy, whose changes are read from the proxy instead of diffed.
    /// </summary>
    public interface IPatchProxyInternal
    {
    }
}
