/*
 * Wraps a whole object as a patch: it builds the object's subset with
 * ObjectSubsetBuilderHelper.From and hands those same Attributes and Relationships dictionaries to
 * a new ObjectSubsetPatch, so every included value counts as changed.
 */
namespace Renrenex.Json
{
    public static class ObjectSubsetPatchHelper
    {
        public static ObjectSubsetPatch<T> From<T>(T obj) where T : class
        {
            var subset = ObjectSubsetBuilderHelper.From(obj);
            return new ObjectSubsetPatch<T> {Attributes = subset.Attributes, Relationships = subset.Relationships};
        }

        public static ObjectSubsetPatch<T> From<T>(T obj, IInclusionSpecification inclusions) where T : class
        {
            var subset = ObjectSubsetBuilderHelper.From(obj, inclusions);
            return new ObjectSubsetPatch<T> {Attributes = subset.Attributes, Relationships = subset.Relationships};
        }
    }
}
