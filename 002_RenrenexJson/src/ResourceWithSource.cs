/*
 * Pairs a Resource with an IObjectSubset and has no logic of its own.
 */
namespace Renrenex.Json
{
    public class ResourceWithSource
    {
        public Resource Resource { get; set; }

        public IObjectSubset Source { get; set; }
    }
}
