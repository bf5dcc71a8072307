namespace Renrenex.Json
{
    /// <summary>
    /// How a mapping treats null and empty strings: None keeps them as sent, EmptyStringOnly makes
    /// both "", NullOnly makes both null.
    /// </summary>
    public enum EmptyStringBehaviour
    {
        None = 0,
        EmptyStringOnly,
        NullOnly
    }
}
