/*
 * Subclasses supply `Build`, and `Register` passes the built mapping to
 * `ObjectSubsetMapper.Register`. `ConvertEmptyToNull` turns "" into null and returns any other
 * string, including null, unchanged.
 */
using System.Linq.Expressions;
using Renrenex.inFlow.Sdk;
using Renrenex.LanguageExtensions;
using Strilanc.Value;

namespace Renrenex.Json
{
    public abstract class ObjectSubsetMappingBuilderBase<TSource, TTarget> :
        IObjectSubsetMappingBuilder<TSource, TTarget>
        where TSource : class
        where TTarget : class
    {
        public abstract ObjectSubsetMapping<TSource, TTarget> Build();

        public void Register()
        {
            ObjectSubsetMapper.Register<TSource, TTarget>(Build());
        }

        public static string ConvertEmptyToNull(string s) => s == "" ? null : s;
    }
}
