/*
 * A resource's id and type, which ResourceIdentifierComparer compares.
 */
namespace Renrenex.Json
{
    public interface IResourceIdentifier
    {
        string Id { get; }
        string Type { get; }
    }
}
