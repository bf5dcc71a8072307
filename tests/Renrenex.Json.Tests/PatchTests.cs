/*
 * Tests ObjectSubsetPatch end to end. A patch can be built by diffing two object graphs, applied
 * in place, or merged with others in order. Relationship operations are validated, and the $add,
 * $remove and $modify JSON form is read and written by both serializers. Collection items are
 * matched by Id both when diffing and when applying, so existing children keep their identity.
 */
using Newtonsoft.Json;
using Xunit;
using StjSerializer = System.Text.Json.JsonSerializer;

namespace Renrenex.Json.Tests;

public class PatchTests
{
    private static Shelf SampleShelf() => new()
    {
        Id = 10, Name = "Fiction",
        Books = new List<Book> { new() { Id = 1, Title = "Emma" }, new() { Id = 2, Title = "Dune" } }
    };

    [Fact]
    public void DiffsObjectsIntoOperationsAndAppliesThem()
    {
        var before = SampleShelf();
        // The clone lets after be edited without touching before.
        var after = ObjectSubsetPatchBuilder.DeepClone(before);
        after.Name = "Classics";
        after.Books.RemoveAt(1);
        after.Books[0].Title = "Persuasion";
        after.Books.Add(new Book { Id = 3, Title = "Ulysses" });

        // Expected diff: Name as an attribute; for Books, remove id 2, add id 3 with full
        // attributes, and modify id 1 with Id plus the changed Title.
        var patch = ObjectSubsetPatchBuilder.Diff(before, after);
        Assert.Equal(new[] { "Name" }, patch.Attributes.Keys);
        var books = patch.RelationshipPatches["Books"];
        Assert.Equal(new object[] { 2 }, books.Remove);
        Assert.Equal(3, Assert.Single(books.Add).Attributes["Id"]);
        Assert.Equal(new Dictionary<string, object> { ["Id"] = 1, ["Title"] = "Persuasion" }, Assert.Single(books.Modify).Attributes);

        var target = SampleShelf();
        var emma = target.Books[0];
        // Applied to a fresh shelf, book 1 is updated in place (the same instance), book 2 is
        // removed and book 3 is appended.
        patch.Apply(target);
        Assert.Equal("Classics", target.Name);
        Assert.Equal(new[] { (1, "Persuasion"), (3, "Ulysses") }, target.Books.Select(b => (b.Id, b.Title)));
        Assert.Same(emma, target.Books[0]);

        // Identical graphs produce no patch at all, so DiffWithId returns null.
        Assert.Null(ObjectSubsetPatchBuilder.DiffWithId(before, ObjectSubsetPatchBuilder.DeepClone(before)));
    }

    [Fact]
    public void DiffWithIdKeepsTheKeyOfTypesKeyedById()
    {
        // Unlike a plain diff's attributes, the Id is kept next to the changed Title.
        var patch = ObjectSubsetPatchBuilder.DiffWithId(new Book { Id = 1, Title = "Emma" }, new Book { Id = 1, Title = "Persuasion" });
        Assert.Equal(new Dictionary<string, object> { ["Title"] = "Persuasion", ["Id"] = 1 }, patch.Attributes);

        var parent = new ObjectSubsetPatch<Shelf>();
        var original = SampleShelf().Books;
        var current = new List<Book> { new() { Id = 1, Title = "Persuasion" }, original[1] };
        // Items are keyed by b.Id. The second item is the same unchanged instance, so only id 1 is
        // modified and nothing is removed.
        PatchProxyCollectionHelper.DiffCollection(parent, "Books", original, current, b => b.Id, _ => null);
        Assert.Equal(1, Assert.Single(parent.RelationshipPatches["Books"].Modify).Attributes["Id"]);
        Assert.Empty(parent.RelationshipPatches["Books"].Remove);
    }

    [Fact]
    public void MergesPatchesInOrder()
    {
        // A null title leaves Title unset, so the subset carries only the Id.
        ObjectSubset<Book> Book(int id, string title)
        {
            var subset = new ObjectSubset<Book>();
            subset.SetAttribute(x => x.Id, id);
            if (title != null) subset.SetAttribute(x => x.Title, title);
            return subset;
        }
        var first = new ObjectSubsetPatch<Shelf>();
        first.SetAttribute(x => x.Name, "A");
        first.AddToManyRelationshipItems(x => x.Books, new[] { Book(5, "New") });
        first.RemoveToManyRelationshipItems<Book>(x => x.Books, new object[] { 6 });
        first.ModifyToManyRelationshipItems(x => x.Books, new[] { Book(7, "Old") });
        var second = new ObjectSubsetPatch<Shelf>();
        second.SetAttribute(x => x.Name, "B");
        second.RemoveToManyRelationshipItems<Book>(x => x.Books, new object[] { 5 });
        second.AddToManyRelationshipItems(x => x.Books, new[] { Book(6, null) });
        second.ModifyToManyRelationshipItems(x => x.Books, new[] { Book(7, "Newer") });

        // Later patches win. Name becomes "B", and adding 5 then removing 5 cancels out. Removing
        // 6 then adding it leaves only an add. For 7 the later Title "Newer" is kept.
        var merged = ObjectSubsetPatchMerger.MergeAll(first, second);
        Assert.Equal("B", merged.Attributes["Name"]);
        var books = merged.RelationshipPatches["Books"];
        Assert.Equal(6, Assert.Single(books.Add).Attributes["Id"]);
        Assert.Empty(books.Remove);
        Assert.Equal("Newer", Assert.Single(books.Modify).Attributes["Title"]);
        // Merging a single patch returns that same instance, not a copy.
        Assert.Same(first, ObjectSubsetPatchMerger.MergeAll(first));
    }

    [Fact]
    public void PatchOperationsAreValidatedAndFilteredByInclusions()
    {
        var patch = ObjectSubsetPatchHelper.From(new Order { OrderId = 1, Customer = new Customer { CustomerId = Guid.NewGuid() } });
        // Customer is to-one, so list operations on it throw, while an unknown name raises
        // NotSupportedRelationshipException.
        Assert.Throws<InvalidOperationException>(() => patch.AddToManyRelationshipItems("Customer", Array.Empty<IObjectSubset>()));
        Assert.Throws<NotSupportedRelationshipException>(() => patch.AddToManyRelationshipItems("Nope", Array.Empty<IObjectSubset>()));
        patch.SetRelationshipList(x => x.Lines, Array.Empty<IObjectSubset>());
        // Once Lines has a full list set, incremental add operations on it are refused.
        Assert.Throws<InvalidOperationException>(() => patch.AddToManyRelationshipItems("Lines", Array.Empty<IObjectSubset>()));

        var withPatch = new ObjectSubsetPatch<Order>();
        withPatch.RemoveToManyRelationshipItems<OrderLine>(x => x.Lines, new object[] { 1 });
        withPatch.SetRelationship(x => x.Customer, null);
        var spec = new InclusionSpecification();
        spec.WithDefaults<Order>().Excluded(x => x.Lines);
        // Lines is excluded, so its remove operation is dropped; the Customer relationship set to
        // null is still kept.
        var filtered = withPatch.FilterByInclusions(spec);
        Assert.Empty(filtered.RelationshipPatches);
        Assert.True(filtered.Relationships.ContainsKey("Customer"));
    }

    /// <summary>
    /// total is a string, and $remove mixes a number with a string key; readers must keep each
    /// key's JSON type.
    /// </summary>
    private const string PatchJson = """{"orderId":10,"total":"5","lines":{"$modify":[{"id":1,"description":"Pen"}],"$add":[{"id":3}],"$remove":[2,"x"]}}""";

    [Fact]
    public void SubsetConvertersReadAndWritePatchOperations()
    {
        var stj = StjSerializer.Deserialize<ObjectSubsetPatch<Order>>(PatchJson, MicrosoftJsonApiOptions.Options);
        var newtonsoft = JsonConvert.DeserializeObject<ObjectSubsetPatch<Order>>(PatchJson, NewtonsoftDefaultSettings.ApplicationJsonSerializerSettings);
        foreach (var patch in new[] { stj, newtonsoft })
        {
            Assert.Equal(5m, patch.Attributes["Total"]);
            var lines = patch.RelationshipPatches["Lines"];
            Assert.Equal("Pen", lines.Modify.Single().Attributes["Description"]);
            Assert.Equal(3, lines.Add.Single().Attributes["Id"]);
            // The numeric key comes back as a long and "x" stays a string, with both serializers
            // alike.
            Assert.Equal(new object[] { 2L, "x" }, lines.Remove);
        }

        // Both serializers reproduce the input text exactly, including property order and the
        // $modify, $add, $remove order.
        Assert.Equal(PatchJson, StjSerializer.Serialize(stj, MicrosoftJsonApiOptions.Options));
        Assert.Equal(PatchJson, JsonConvert.SerializeObject(newtonsoft, NewtonsoftDefaultSettings.ApplicationJsonSerializerSettings));

        // In a plain subset an array becomes a relationship list, and an object holding only
        // customerId is read as an identifier-only relationship.
        var list = StjSerializer.Deserialize<ObjectSubset<Order>>("""{"lines":[{"id":4}],"customer":{"customerId":"0b8f5c4e-3f7a-4d55-9a34-6c1d2e7f8a90"}}""", MicrosoftJsonApiOptions.Options);
        Assert.Equal(4, list.GetRelationshipList(x => x.Lines).Single().GetAttribute(x => x.Id));
        Assert.True(list.GetRelationship(x => x.Customer).IsIdentifierOnly);
        // The IObjectSubset interface names no model type, so the converter refuses it.
        Assert.Throws<NotSupportedException>(() => StjSerializer.Deserialize<IObjectSubset>("{}", MicrosoftJsonApiOptions.Options));
    }
}
