/*
 * Tests ObjectSubsetMapping, which copies attributes from a subset of one type into a subset of
 * another using fluently built rules. ProductMappingBuilder defines a rename, a value derived from
 * two source fields, and an optional transformed value. Attributes without a rule are copied by
 * matching name, with conversion such as long to int? and ulong to RowVersion. Source and Source2
 * build subsets by attribute name, so each test sends exactly the fields it needs.
 */
using Renrenex.inFlow.Sdk;
using Strilanc.Value;
using Xunit;

namespace Renrenex.Json.Tests;

public class ProductMappingBuilder : ObjectSubsetMappingBuilderBase<ProductDto, Product>
{
    /// <summary>
    /// Name is copied from Title. Code joins ProductId and Title with a dash. Note is uppercased,
    /// or left out entirely when ConvertEmptyToNull yields null and the Maybe is empty.
    /// </summary>
    public override ObjectSubsetMapping<ProductDto, Product> Build() => new ObjectSubsetMapping<ProductDto, Product>()
        .Attribute(x => x.Name).Alias(x => x.Title)
        .Attribute(x => x.Code).From(x => x.ProductId, x => x.Title).As(s => $"{s.GetAttribute(x => x.ProductId)}-{s.GetAttribute(x => x.Title)}")
        .Attribute(x => x.Note).From(x => x.Note).AsMaybe(s => ConvertEmptyToNull(s.GetAttribute(x => x.Note)) is { } note ? new Maybe<string>(note.ToUpperInvariant()) : default)
        .HandleEmptyString(EmptyStringBehaviour.EmptyStringOnly);
}

public class MappingTests
{
    private static ObjectSubset<ProductDto> Source(params (string name, object value)[] attributes)
    {
        var subset = new ObjectSubset<ProductDto>();
        foreach (var (name, value) in attributes) subset.SetAttribute(name, value);
        return subset;
    }

    [Fact]
    public void MapsSubsetsThroughTheBuiltRules()
    {
        var mapping = new ProductMappingBuilder().Build();

        // Worked example: ProductId 4 and Title "Pen" give Code "4-Pen"; Note "red" becomes "RED";
        // Stock 9L is converted to 9; Version 5UL becomes a RowVersion with IntValue 5.
        var target = (ObjectSubset<Product>)mapping.MapWithoutRecursion(Source(("ProductId", 4), ("Title", "Pen"), ("Stock", 9L), ("Note", "red"), ("Version", 5UL)));
        Assert.Equal("Pen", target.GetAttribute(x => x.Name));
        Assert.Equal("4-Pen", target.GetAttribute(x => x.Code));
        Assert.Equal("RED", target.GetAttribute(x => x.Note));
        Assert.Equal(9, target.GetAttribute(x => x.Stock));
        Assert.Equal(5UL, target.GetAttribute(x => x.Version).IntValue);

        // Rules whose fields were not sent do not run, and an empty Maybe leaves the field absent.
        var partial = (ObjectSubset<Product>)mapping.MapWithoutRecursion(Source(("Title", "Ink"), ("Note", "")));
        // Code needs ProductId, which is absent, so its rule is skipped; Note "" produces an empty
        // Maybe, leaving only Name.
        Assert.Equal(new[] { "Name" }, partial.Attributes.Keys);
    }

    [Fact]
    public void EmptyStringsFollowTheConfiguredBehaviour()
    {
        // A mapping with no rules in the reverse direction, so only the empty-string handling and
        // name-matched conversion are tested.
        var mapping = new ObjectSubsetMapping<Product, ProductDto>();
        // By default "" is kept as ""; NullOnly turns "" into null, and EmptyStringOnly turns null
        // into "".
        Assert.Equal("", mapping.MapWithoutRecursion(Source2(("Note", ""))).Attributes["Note"]);
        Assert.Null(mapping.HandleEmptyString(EmptyStringBehaviour.NullOnly).MapWithoutRecursion(Source2(("Note", ""))).Attributes["Note"]);
        Assert.Equal("", mapping.HandleEmptyString(EmptyStringBehaviour.EmptyStringOnly).MapWithoutRecursion(Source2(("Note", null))).Attributes["Note"]);
        // RowVersion(7) converts back to the ulong 7 on ProductDto.
        Assert.Equal(7UL, mapping.MapWithoutRecursion(Source2(("Version", new RowVersion(7)))).Attributes["Version"]);
    }

    [Fact]
    public void UnmappedAttributesAndRelationshipsAreRecorded()
    {
        // Total is declared unmapped, and both relationships are registered even though the source
        // sets neither.
        var mapping = new ObjectSubsetMapping<Order, Order>()
            .UnmappedAttributes(x => x.Total)
            .ToOneRelationship(x => x.Customer, x => x.Customer)
            .ToManyRelationship(x => x.Lines, x => x.Lines);
        var source = new ObjectSubset<Order>();
        source.SetAttribute(x => x.Total, 3m);
        source.SetAttribute(x => x.OrderId, 1);

        var target = mapping.MapWithoutRecursion(source);
        Assert.Equal(new[] { "OrderId" }, target.Attributes.Keys);
        // Declared relationships are reported by AllRelationships although the source carried no
        // relationship values.
        Assert.Equal(new[] { "Customer", "Lines" }, target.AllRelationships.OrderBy(x => x));
    }

    [Fact]
    public void InvalidValuesBecomeJsonErrors()
    {
        // long.MaxValue does not fit Product.Stock (int?), so mapping raises a JsonErrorException
        // with invalid_attribute_value and status 400.
        var ex = Assert.Throws<JsonErrorException>(() => new ObjectSubsetMapping<ProductDto, Product>().MapWithoutRecursion(Source(("Stock", long.MaxValue))));
        Assert.Equal(("invalid_attribute_value", 400), (ex.Errors[0].Id, ex.Errors[0].Status));
    }

    private static ObjectSubset<Product> Source2(params (string name, object value)[] attributes)
    {
        var subset = new ObjectSubset<Product>();
        foreach (var (name, value) in attributes) subset.SetAttribute(name, value);
        return subset;
    }
}
