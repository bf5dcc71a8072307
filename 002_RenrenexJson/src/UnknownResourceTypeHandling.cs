namespace Renrenex.Json
{
    /// <summary>
    /// What reading a document does with a resource whose type maps to no CLR type.
    /// </summary>
    public enum UnknownResourceTypeHandling
    {
        Ignore,
        Throw
    }
}
