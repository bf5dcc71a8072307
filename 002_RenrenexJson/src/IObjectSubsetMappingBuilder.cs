/*
 * Build returns a typed mapping between two class types; Register registers it.
 */
namespace Renrenex.Json
{
    public interface IObjectSubsetMappingBuilder<TSource, TTarget>
        where TSource : class
        where TTarget : class
    {
        ObjectSubsetMapping<TSource, TTarget> Build();
        void Register();
    }
}
