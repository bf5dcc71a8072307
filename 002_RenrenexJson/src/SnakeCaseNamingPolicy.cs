/*
 * Plugs the ToSnakeCase extension into System.Text.Json as a naming policy for JSON names.
 */
using System.Text.Json;
using Renrenex.LanguageExtensions;

namespace Renrenex.Json
{
    public class SnakeCaseNamingPolicy : JsonNamingPolicy
    {
        public override string ConvertName(string name)
        {
            return name.ToSnakeCase();
        }
    }
}
