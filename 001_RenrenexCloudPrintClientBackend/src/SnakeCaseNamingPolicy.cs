/*
 * JSON naming policy that maps each property name through the ToSnakeCase extension; Instance is
 * one shared object to place in serializer options.
 */
using System.Text.Json;
using Renrenex.LanguageExtensions;

namespace Renrenex.CloudPrint.Client.Backend;

public class SnakeCaseNamingPolicy : JsonNamingPolicy
{
    public static SnakeCaseNamingPolicy Instance { get; } = new SnakeCaseNamingPolicy();

    public override string ConvertName(string name)
    {
        return name.ToSnakeCase();
    }
}
