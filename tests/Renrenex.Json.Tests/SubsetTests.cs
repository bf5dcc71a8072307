/*
 * Tests building ObjectSubset graphs from objects and applying them back. Cycles map to shared
 * subset instances, and inclusion specifications and sparse fields decide which members are built.
 * The basic and resource strategies pick different members, and Apply updates collection children
 * in place by Id. Shelf, Book, Rack and Bin are plain types without a Resource attribute and serve
 * the collection-matching cases.
 */
using Renrenex.inFlow.Sdk;
using Xunit;

namespace Renrenex.Json.Tests;

public class Shelf
{
    public int Id { get; set; }
    public string Name { get; set; }
    public List<Book> Books { get; set; }
}

public class Book
{
    public int Id { get; set; }
    public string Title { get; set; }
}

public class Rack
{
    public List<Bin> Bins { get; set; }
}

/// <summary>
/// Its long Id lets a test match a child through an int key.
/// </summary>
public class Bin
{
    public long Id { get; set; }
}

public class SubsetTests
{
    private static Order SampleOrder()
    {
        var customer = new Customer { CustomerId = Guid.NewGuid(), Name = "Ada" };
        var order = new Order { OrderId = 7, Customer = customer, CustomerId = customer.CustomerId, Lines = new List<OrderLine> { new() { Id = 1, Description = "Pen" } } };
        customer.Orders = new List<Order> { order };
        return order;
    }

    [Fact]
    public void BuildsSubsetsAndAppliesThemBack()
    {
        var order = SampleOrder();
        // The back-reference in customer.Orders resolves to the same subset instance, and walking
        // the graph finds three subsets: order, customer and line.
        var subset = ObjectSubsetBuilderHelper.From(order);
        Assert.Equal(7, subset.GetAttribute(x => x.OrderId));
        var customer = subset.GetRelationship(x => x.Customer);
        Assert.Same(subset, customer.GetRelationshipList(x => x.Orders).Single());
        Assert.Equal(new[] { "Ada" }, ObjectSubsetHelper.GetSubsetsOf<Customer>(new[] { subset }).Select(c => c.GetAttribute(x => x.Name)));
        Assert.Equal(3, ObjectSubsetHelper.GetAllSubsets(new[] { subset }).Count);

        // Rebuilding the object keeps the cycle: the copy's customer lists that same copy.
        var copy = subset.ToFullObject();
        Assert.Equal((7, "Ada", "Pen"), (copy.OrderId, copy.Customer.Name, copy.Lines.Single().Description));
        Assert.Same(copy, copy.Customer.Orders.Single());

        // Only the anonymous object's properties become attributes, so Apply changes Description
        // and leaves Id 4 and Quantity 2 as they were.
        var anonymous = ObjectSubsetBuilderHelper.FromAnonymous<OrderLine>(new { Description = "Ink" });
        Assert.Equal(new[] { "Description" }, anonymous.Attributes.Keys);
        var line = new OrderLine { Id = 4, Description = "Pen", Quantity = 2 };
        anonymous.Apply(line);
        Assert.Equal((4, "Ink", 2), (line.Id, line.Description, line.Quantity));
        var row = new Order { Version = new RowVersion(5) };
        // ApplyAttributeOnly reports whether anything changed: an equal RowVersion(5) gives false,
        // while RowVersion(6) gives true.
        Assert.False(ObjectSubsetBuilderHelper.FromAnonymous<Order>(new { Version = new RowVersion(5) }).ApplyAttributeOnly(row));
        Assert.True(ObjectSubsetBuilderHelper.FromAnonymous<Order>(new { Version = new RowVersion(6) }).ApplyAttributeOnly(row));
        // The first anonymous object has no Quantity, so that line keeps the default 0.
        var many = ObjectSubsetBuilderHelper.FromAnonymouses<OrderLine>(new object[] { new { Id = 1 }, new { Id = 2, Quantity = 5 } }).ToList();
        Assert.Equal(new[] { (1, 0), (2, 5) }, many.ToObjects<OrderLine>().Select(l => (l.Id, l.Quantity)));

        var applied = ObjectSubsetApplier.ApplyAll(new[] { Tuple.Create<IObjectSubset, object>(anonymous, new OrderLine()) });
        Assert.Equal("Ink", ((OrderLine)applied.Single()).Description);
        // Applying an OrderLine subset to a Book throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => ObjectSubsetApplier.ApplyAll(new[] { Tuple.Create<IObjectSubset, object>(anonymous, new Book()) }));
    }

    [Fact]
    public void InclusionSpecificationsDecideWhatIsBuilt()
    {
        var spec = new InclusionSpecification();
        // Settings are per type: Customer is included and Lines excluded on Order, and Orders is
        // excluded on Customer.
        spec.For<Order>().Included(x => x.Customer).Excluded(x => x.Lines).For<Customer>().Excluded(x => x.Orders);
        var subset = ObjectSubsetBuilderHelper.From(SampleOrder(), spec);
        Assert.True(subset.HasRelationship(x => x.Customer));
        Assert.False(subset.HasRelationship(x => x.Lines));
        Assert.False(subset.GetRelationship(x => x.Customer).HasRelationship(x => x.Orders));

        // An Excluded to-one hides its key attribute; an unset style includes.
        var excludeCustomer = new InclusionSpecification();
        // Lines has no setting here, so it is still included.
        excludeCustomer.WithDefaults<Order>().Excluded(x => x.Customer);
        var withoutCustomer = ObjectSubsetBuilderHelper.From(SampleOrder(), excludeCustomer);
        Assert.False(withoutCustomer.HasAttribute(x => x.CustomerId));
        Assert.True(withoutCustomer.HasRelationship(x => x.Lines));

        // Starting from an empty set of types, the circular-reference specification stops the
        // customer from linking back to its orders.
        var circular = ObjectSubsetBuilderHelper.From(SampleOrder(), new PreventCircularReferenceInclusionSpecification(new HashSet<Type>()));
        Assert.False(circular.GetRelationship(x => x.Customer).HasRelationship(x => x.Orders));
    }

    [Fact]
    public void SparseFieldsKeepRequestedAttributesAndRejectUnknownOnes()
    {
        // Sparse fields are keyed by resource type, and the case-insensitive set lets "Total"
        // match its property.
        var builder = new BlueprintBuilder(new ResourceBlueprintStategy())
        {
            FilteredFields = new Dictionary<string, HashSet<string>> { ["orders"] = new(StringComparer.OrdinalIgnoreCase) { "Total" } }
        };
        var blueprint = builder.GenerateBlueprintTree(typeof(Order), new IncludeAllInclusionSpecification())[typeof(Order)];
        // CustomerId stays alongside the requested Total.
        Assert.Equal(new[] { "CustomerId", "Total" }, blueprint.IncludedAttributes.OrderBy(x => x));

        builder = new BlueprintBuilder(new ResourceBlueprintStategy())
        {
            FilteredFields = new Dictionary<string, HashSet<string>> { ["orders"] = new() { "Nope" } }
        };
        // An unknown field name is rejected instead of being ignored.
        Assert.Throws<NotSupportedSparseFieldException>(() => builder.GenerateBlueprintTree(typeof(Order), new IncludeAllInclusionSpecification()));
    }

    [Fact]
    public void BasicAndResourceStrategiesKeepTheirOwnMembers()
    {
        var widget = new Widget { WidgetId = 1, Name = "a", Secret = "s" };
        // The basic strategy also picks up the computed Label and the JsonIgnore Secret, while the
        // resource strategy leaves both out.
        var basic = ObjectSubsetBuilderHelper.FromBasic(widget);
        var resource = ObjectSubsetBuilderHelper.FromResource(widget);
        Assert.Equal(new[] { "Label", "Name", "Secret", "WidgetId" }, basic.Attributes.Keys.OrderBy(x => x));
        Assert.Equal(new[] { "Name", "WidgetId" }, resource.Attributes.Keys.OrderBy(x => x));
    }

    [Fact]
    public void ApplyUpdatesExistingChildrenKeyedById()
    {
        var book = new Book { Id = 1, Title = "Old" };
        var shelf = new Shelf { Id = 10, Books = new List<Book> { book, new() { Id = 2, Title = "Gone" } } };
        var child = new ObjectSubset<Book>();
        child.SetAttribute(x => x.Id, 1);
        child.SetAttribute(x => x.Title, "New");
        var added = new ObjectSubset<Book>();
        added.SetAttribute(x => x.Id, 3);
        var subset = new ObjectSubset<Shelf>();
        subset.SetRelationshipList(x => x.Books, new[] { child, added });

        // The list replaces the shelf's contents: book 1 is updated in place, book 2 is dropped,
        // and book 3 is added with a null Title.
        subset.Apply(shelf);

        Assert.Same(book, shelf.Books[0]);
        Assert.Equal(new[] { (1, "New"), (3, null) }, shelf.Books.Select(b => (b.Id, b.Title)));

        // A key of another numeric type still finds the existing child.
        var bin = new Bin { Id = 5 };
        var rack = new Rack { Bins = new List<Bin> { bin } };
        var byInt = new ObjectSubset<Bin>();
        // The key is set as an int even though Bin.Id is a long.
        byInt.SetAttribute("Id", 5);
        var rackSubset = new ObjectSubset<Rack>();
        rackSubset.SetRelationshipList(x => x.Bins, new[] { byInt });
        rackSubset.Apply(rack);
        Assert.Same(bin, rack.Bins.Single());
    }

    [Fact]
    public void SubsetsRejectUnknownRelationshipsAndMissingAttributes()
    {
        var subset = new ObjectSubset<Order>();
        // An unknown relationship name throws, and reading an attribute or relationship that was
        // never set throws unless a default or OrNull form is used.
        Assert.Throws<NotSupportedRelationshipException>(() => subset.SetRelationship("Nope", null));
        Assert.Throws<InvalidOperationException>(() => subset.GetAttribute(x => x.Total));
        Assert.Equal(5m, subset.GetAttributeWithDefault(x => x.Total, 5m));
        Assert.Throws<InvalidOperationException>(() => subset.GetRelationship(x => x.Lines));
        subset.SetRelationship(x => x.Customer, null);
        Assert.Null(subset.GetRelationshipOrNull(x => x.Customer));
        Assert.Empty(subset.GetDirectChildSubsets());
        // An unknown attribute name is accepted when set, but Apply then throws
        // InvalidOperationException.
        subset.SetAttribute("Nope", 1);
        Assert.Throws<InvalidOperationException>(() => subset.Apply(new Order()));
    }
}
