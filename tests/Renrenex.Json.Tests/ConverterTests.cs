/*
 * Tests the shared System.Text.Json options and Newtonsoft settings, plus the standalone
 * converters, one value kind per test. Where a test covers both serializers, it expects the same
 * JSON text from each. The enums and SDK types used here are the inputs the converters are checked
 * against.
 */
using System.Text.Json;
using Newtonsoft.Json;
using Renrenex.inFlow.Sdk;
using Xunit;
using StjSerializer = System.Text.Json.JsonSerializer;

namespace Renrenex.Json.Tests;

/// <summary>
/// A flags enum, which the enum converter factory must decline.
/// </summary>
[Flags]
public enum Sides { None = 0, Left = 1, Right = 2 }

/// <summary>
/// Medium and Regular share the value 2. Size has no member names of its own, and Small is written
/// as lowercase "small".
/// </summary>
public enum Size { Small = 1, Medium = 2, Regular = 2 }

public class ConverterTests
{
    private static readonly JsonSerializerOptions Stj = MicrosoftJsonApiOptions.Options;
    private static readonly JsonSerializerSettings Newtonsoft = NewtonsoftDefaultSettings.DefaultSerializerSettings;

    [Fact]
    public void EnumsUseEnumMemberNamesAndRejectUndefinedValues()
    {
        // Enums are written with their member names. Reading ignores case and accepts a quoted or
        // bare number, but a number with no defined member (9) throws.
        Assert.Equal("\"in-progress\"", StjSerializer.Serialize(OrderStatus.InProgress, Stj));
        Assert.Equal("\"open\"", StjSerializer.Serialize(OrderStatus.Open, Stj));
        Assert.Equal(OrderStatus.InProgress, StjSerializer.Deserialize<OrderStatus>("\"IN-PROGRESS\"", Stj));
        Assert.Equal(OrderStatus.Closed, StjSerializer.Deserialize<OrderStatus>("\"2\"", Stj));
        Assert.Equal(OrderStatus.InProgress, StjSerializer.Deserialize<OrderStatus>("1", Stj));
        Assert.Throws<System.Text.Json.JsonException>(() => StjSerializer.Deserialize<OrderStatus>("9", Stj));
        Assert.Equal("\"small\"", StjSerializer.Serialize(Size.Small, Stj));
        Assert.Throws<System.Text.Json.JsonException>(() => StjSerializer.Deserialize<OrderStatus>("\"9\"", Stj));
        // An empty string read into a nullable enum gives null instead of an error.
        Assert.Null(StjSerializer.Deserialize<OrderStatus?>("\"\"", Stj));
        Assert.Equal("null", StjSerializer.Serialize<OrderStatus?>(null, Stj));
        Assert.False(new RenrenexEnumConverterFactory().CanConvert(typeof(Sides)));

        Assert.Equal("\"in-progress\"", JsonConvert.SerializeObject(OrderStatus.InProgress, Newtonsoft));
        Assert.Equal(OrderStatus.InProgress, JsonConvert.DeserializeObject<OrderStatus>("\"In-Progress\"", Newtonsoft));
        Assert.Equal(OrderStatus.Closed, JsonConvert.DeserializeObject<OrderStatus>("2", Newtonsoft));
        Assert.Null(JsonConvert.DeserializeObject<OrderStatus?>("null", Newtonsoft));
        Assert.Throws<JsonReaderException>(() => JsonConvert.DeserializeObject<OrderStatus>("\"7\"", Newtonsoft));
        // Newtonsoft rejects null for a non-nullable enum, and also rejects an undefined quoted
        // number such as 7.
        Assert.Throws<JsonReaderException>(() => JsonConvert.DeserializeObject<OrderStatus>("null", Newtonsoft));
    }

    [Fact]
    public void DatesWithoutKindAreWrittenAsUtc()
    {
        var unspecified = new DateTime(2026, 12, 18, 10, 30, 0, DateTimeKind.Unspecified);
        // A DateTime with Unspecified kind is written as if it were UTC, with a trailing Z, by
        // both serializers.
        Assert.Equal("\"2026-12-18T10:30:00Z\"", StjSerializer.Serialize(unspecified, Stj));
        Assert.Equal("\"2026-12-18T10:30:00Z\"", JsonConvert.SerializeObject(unspecified, Newtonsoft));
        // The offset is kept, and 250 ms is written as the shortest fraction, .25.
        Assert.Equal("\"2026-12-18T10:30:00.25+02:00\"", StjSerializer.Serialize(new DateTimeOffset(2026, 12, 18, 10, 30, 0, 250, TimeSpan.FromHours(2)), Stj));
        Assert.Throws<System.Text.Json.JsonException>(() => StjSerializer.Deserialize<DateTime>("\"not a date\"", Stj));
        Assert.Throws<System.Text.Json.JsonException>(() => StjSerializer.Deserialize<DateTimeOffset>("\"not a date\"", Stj));
    }

    [Fact]
    public void DecimalsAreWrittenAsStrings()
    {
        // Decimals are written as strings that keep their scale, so 1234.50 keeps its trailing
        // zero.
        Assert.Equal("\"1234.50\"", StjSerializer.Serialize(1234.50m, Stj));
        Assert.Equal("\"1234.50\"", JsonConvert.SerializeObject(1234.50m, Newtonsoft));
        Assert.Equal(1234.50m, JsonConvert.DeserializeObject<decimal>("\"1234.50\"", Newtonsoft));
        Assert.Equal(1.5m, StjSerializer.Deserialize<decimal>("\"1.5\"", Stj));
        Assert.Equal(2.5m, StjSerializer.Deserialize<decimal>("2.5", Stj));
        // Reading also accepts a bare number, or an object with sign and value fields.
        Assert.Equal(3.25m, StjSerializer.Deserialize<decimal>("""{"sign":"+","value":"3.25"}""", Stj));
        // Bad text surfaces as FormatException, not JsonException.
        Assert.Throws<FormatException>(() => StjSerializer.Deserialize<decimal>("\"1.5x\"", Stj));
    }

    [Fact]
    public void RowVersionsRoundTripThroughTheirStringForm()
    {
        var version = new RowVersion(2001);
        // 2001 is 0x7D1, written as 16 hex digits (eight bytes) with a 0x prefix.
        Assert.Equal("\"0x00000000000007D1\"", StjSerializer.Serialize(version, Stj));
        Assert.Equal(2001UL, StjSerializer.Deserialize<RowVersion>("\"0x00000000000007D1\"", Stj).IntValue);
        Assert.Equal("\"0x00000000000007D1\"", JsonConvert.SerializeObject(version, Newtonsoft));
        Assert.Equal(2001UL, JsonConvert.DeserializeObject<RowVersion>("\"0x00000000000007D1\"", Newtonsoft).IntValue);
        // Newtonsoft reads a bare number as a null RowVersion instead of throwing.
        Assert.Null(JsonConvert.DeserializeObject<RowVersion>("5", Newtonsoft));
    }

    [Fact]
    public void SingleOrListKeepsItsShape()
    {
        Assert.Equal("1", StjSerializer.Serialize(SingleOrList.Single(1), Stj));
        // A SingleOrList made with true writes null. A single value is written bare, and a list as
        // an array.
        Assert.Equal("null", StjSerializer.Serialize(new SingleOrList<int>(true), Stj));
        Assert.Equal("[1,2]", StjSerializer.Serialize(SingleOrList.List(new[] { 1, 2 }), Stj));
        Assert.True(StjSerializer.Deserialize<SingleOrList<int>>("3", Stj).IsSingle);
        // An empty array reads as a list, not a single value.
        Assert.False(StjSerializer.Deserialize<SingleOrList<int>>("[]", Stj).IsSingle);

        Assert.Equal("1", JsonConvert.SerializeObject(SingleOrList.Single(1), Newtonsoft));
        Assert.Equal("[1,2]", JsonConvert.SerializeObject(SingleOrList.List(new[] { 1, 2 }), Newtonsoft));
        var single = JsonConvert.DeserializeObject<SingleOrList<int>>("3", Newtonsoft);
        Assert.Equal((true, 3), (single.IsSingle, single[0]));
        Assert.Equal(new[] { 1, 2 }, JsonConvert.DeserializeObject<SingleOrList<int>>("[1,2]", Newtonsoft));

        var array = new JsonSerializerSettings { Converters = { new SingleOrArrayConverter<int>() } };
        // SingleOrArrayConverter reads a bare 4 as a one-element list, and writes a one-element
        // list back as a bare 4.
        Assert.Equal(new[] { 4 }, JsonConvert.DeserializeObject<List<int>>("4", array));
        Assert.Equal("4", JsonConvert.SerializeObject(new List<int> { 4 }, array));
    }

    [Fact]
    public void DictionariesAndObjectsHaveTheirOwnShapes()
    {
        var options = new JsonSerializerOptions { Converters = { new MicrosoftDictionaryAsArrayConverter() } };
        var json = StjSerializer.Serialize<System.Collections.IDictionary>(new Dictionary<int, string> { [1] = "a" }, options);
        // The dictionary is written as an array of [key, value] pairs. A pair with a third element
        // throws on reading.
        Assert.Equal("""[[1,"a"]]""", json);
        var back = (Dictionary<int, string>)StjSerializer.Deserialize(json, typeof(Dictionary<int, string>), options);
        Assert.Equal("a", back[1]);
        Assert.Throws<System.Text.Json.JsonException>(() => StjSerializer.Deserialize("""[[1,"a",2]]""", typeof(Dictionary<int, string>), options));

        var objects = new JsonSerializerOptions { Converters = { new MicrosoftObjectConverter() } };
        var values = StjSerializer.Deserialize<List<object>>("""[1,true,"x",null,{"a":1}]""", objects);
        // The object converter reads numbers as double, and reads objects as JsonElement.
        Assert.Equal(new object[] { 1d, true, "x", null }, values.Take(4));
        Assert.Equal(JsonValueKind.Object, ((JsonElement)values[4]).ValueKind);
        // This converter only reads: writing with it throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => StjSerializer.Serialize<object>(1, objects));
    }

    [Fact]
    public void TypeConverterTurnsTextAndElementsIntoPropertyTypes()
    {
        var converter = new MicrosoftJsonTypeConverter();
        var id = Guid.NewGuid();
        Assert.Equal(id, converter.Convert(id.ToString(), typeof(Guid)));
        // Text, long values and JsonElements are all converted to the target type. Empty text
        // gives null for a nullable type.
        Assert.Equal(42, converter.Convert("42", typeof(int?)));
        Assert.Null(converter.Convert("", typeof(int?)));
        Assert.Equal(7, converter.Convert(7L, typeof(int?)));
        Assert.Equal(OrderStatus.InProgress, converter.Convert("in-progress", typeof(OrderStatus)));
        // "0x5" becomes RowVersion 5, parsed from hex text.
        Assert.Equal(5UL, ((RowVersion)converter.Convert("0x5", typeof(RowVersion))).IntValue);
        Assert.Equal(new List<int> { 1, 2 }, converter.Convert(JsonDocument.Parse("[1,2]").RootElement, typeof(List<int>)));
        // Every failed conversion shows up as a JsonException, even for a Guid or an int.
        Assert.Throws<System.Text.Json.JsonException>(() => converter.Convert("nope", typeof(Guid)));
        Assert.Throws<System.Text.Json.JsonException>(() => converter.Convert("Nope", typeof(OrderStatus)));
        Assert.Throws<System.Text.Json.JsonException>(() => converter.Convert("x", typeof(int)));
        Assert.Throws<System.Text.Json.JsonException>(() => converter.Convert(JsonDocument.Parse("\"x\"").RootElement, typeof(int)));
    }

    [Fact]
    public void NamesAreSnakeCased()
    {
        Assert.Equal("print_helper_id", new SnakeCaseNamingPolicy().ConvertName("PrintHelperId"));
    }
}
