using System.Text.Json;

namespace Renrenex.LanguageExtensions
{
    /// <summary>
    /// Name casing used for JSON member names and resource types; null stays null.
    /// </summary>
    public static class StringExtensions
    {
        public static string ToCamelCase(this string s) => s == null ? null : JsonNamingPolicy.CamelCase.ConvertName(s);

        public static string ToSnakeCase(this string s) => s == null ? null : JsonNamingPolicy.SnakeCaseLower.ConvertName(s);
    }
}
