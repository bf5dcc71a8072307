/*
 * Checks conversion between object graphs and JSON:API documents in both directions. Objects,
 * lists and ObjectSubset instances become documents through ToJsonApiDocument. Documents parsed
 * with either System.Text.Json options or Newtonsoft settings are read back with ToObject. A
 * cyclic sample order and a fixed document string feed several tests, and that string is also
 * reused as an HTTP response body for the media formatter checks. Other tests cover error
 * documents, conversion failures and the base URI that a Context derives from a request URI.
 */
using System.Net;
using System.Net.Http.Formatting;
using System.Text;
using Newtonsoft.Json;
using Renrenex.inFlow.Sdk;
using Xunit;
using StjSerializer = System.Text.Json.JsonSerializer;

namespace Renrenex.Json.Tests;

public class DocumentTests
{
    /// <summary>
    /// Fixed rather than random, because OrderDocument embeds the same GUID text and the assertions
    /// compare against it.
    /// </summary>
    private static readonly Guid CustomerId = Guid.Parse("0b8f5c4e-3f7a-4d55-9a34-6c1d2e7f8a90");

    /// <summary>
    /// Builds a cycle: the order points to its customer, and the customer's Orders list holds the
    /// same order, so serialization must cope with the back-reference.
    /// </summary>
    private static Order SampleOrder()
    {
        var customer = new Customer { CustomerId = CustomerId, Name = "Ada" };
        var order = new Order
        {
            OrderId = 7, Total = 12.50m, Status = OrderStatus.InProgress, Version = new RowVersion(5),
            CustomerId = CustomerId, Customer = customer,
            Lines = new List<OrderLine> { new() { Id = 1, Description = "Pen", Quantity = 2 } }
        };
        customer.Orders = new List<Order> { order };
        return order;
    }

    private const string OrderDocument = """
        {"data":{"id":"7","type":"orders","attributes":{"total":"12.50","status":"in-progress","version":"0x0000000000000005"},
          "relationships":{"customer":{"data":{"id":"0b8f5c4e-3f7a-4d55-9a34-6c1d2e7f8a90","type":"customers"}},
                           "lines":{"data":[{"id":"1","type":"orderLines"},{"id":"2","type":"orderLines"}]},
                           "warehouse":{"data":{"id":"3","type":"warehouses"}}}},
         "included":[{"id":"0b8f5c4e-3f7a-4d55-9a34-6c1d2e7f8a90","type":"customers","attributes":{"name":"Ada"}},
                     {"id":"1","type":"orderLines","attributes":{"description":"Pen","quantity":2}},
                     {"id":"9","type":"unknownThings","attributes":{"x":1}}]}
        """;

    [Fact]
    public void SerializesObjectsListsAndSubsetsToDocuments()
    {
        // These entries surface as the document's top-level meta, asserted below as
        // doc.Meta["api"].
        var settings = new JsonApiSerializationSettings { DocumentMetaData = new Dictionary<string, string> { ["api"] = "1" } };
        var doc = JsonApiDocumentSerializationExtensions.ToJsonApiDocument(SampleOrder(), settings);

        var order = Assert.Single(doc.Data);
        Assert.True(doc.Data.IsSingle);
        Assert.Equal(("7", "orders"), (order.Id, order.Type));
        Assert.Equal(12.50m, order.Attributes["total"]);
        // The foreign key does not become an attribute; it appears only as the id of the customer
        // relationship.
        Assert.False(order.Attributes.ContainsKey("customerId"));
        Assert.Equal(CustomerId.ToString(), order.Relationships["customer"].Data.Single().Id);
        Assert.Equal("1", order.Relationships["lines"].Data.Single().Id);
        // Only the customer and the line are included; the order reached again through
        // customer.Orders is not repeated, because it is the primary data.
        Assert.Equal(new[] { "customers", "orderLines" }, doc.Included.Select(r => r.Type).OrderBy(t => t));
        Assert.Equal("1", doc.Meta["api"]);

        // RowVersion(5) is written as a 16-digit hex string, the same form OrderDocument uses.
        Assert.Contains("\"version\":\"0x0000000000000005\"", StjSerializer.Serialize(doc, MicrosoftJsonApiOptions.Options));

        var list = JsonApiDocumentSerializationExtensions.ToJsonApiDocument(new List<OrderLine> { new() { Id = 3 } }, settings);
        Assert.False(list.Data.IsSingle);
        // Only Id and Description are set; the expected attributes hold just description, so Id
        // does not appear among them.
        var subset = new ObjectSubset<OrderLine>();
        subset.SetAttribute(x => x.Id, 4);
        subset.SetAttribute(x => x.Description, "Ink");
        var fromSubset = JsonApiDocumentSerializationExtensions.ToJsonApiDocument(subset, settings);
        Assert.Equal(new Dictionary<string, object> { ["description"] = "Ink" }, fromSubset.Data.Single().Attributes);
    }

    [Fact]
    public void SerializingRefusesResourcesWithoutIdOrResourceAttribute()
    {
        var settings = new JsonApiSerializationSettings();
        // The helper builds a subset with no Id, which throws; Product has no Resource attribute,
        // so it has no resource type.
        Assert.Throws<InvalidOperationException>(() => JsonApiDocumentSerializationExtensions.ToJsonApiDocument(new OrderLine { Id = 0 }.ToSubsetWithoutId(), settings));
        Assert.Throws<UnknownResourceTypeException>(() => JsonApiDocumentSerializationExtensions.ToJsonApiDocument(new Product { ProductId = 1 }, settings));
    }

    [Fact]
    public void ReadsDocumentsBackIntoObjects()
    {
        var doc = StjSerializer.Deserialize<JsonApiDocument>(OrderDocument, MicrosoftJsonApiOptions.Options);

        var order = doc.ToObject<Order>();
        // "in-progress" maps to InProgress through the EnumMember value, and the hex version
        // string gives IntValue 5.
        Assert.Equal((7, 12.50m, OrderStatus.InProgress, 5UL), (order.OrderId, order.Total, order.Status, order.Version.IntValue));
        Assert.Equal(CustomerId, order.CustomerId);
        Assert.Equal("Ada", order.Customer.Name);
        Assert.Equal(new[] { (1, "Pen"), (2, null) }, order.Lines.Select(l => (l.Id, l.Description)));

        // Reading into a subset instead of the model keeps the included customer's attributes
        // reachable through the relationship.
        var subset = doc.ToObject<ObjectSubset<Order>>();
        Assert.Equal(7, subset.GetAttribute(x => x.OrderId));
        Assert.True(subset.GetRelationship(x => x.Customer).HasAttribute(x => x.Name));

        // The same document converts under default settings; only the Throw setting turns the
        // unknownThings resource into an exception.
        Assert.Throws<UnknownResourceTypeException>(() =>
            doc.ToObject(typeof(Order), new JsonApiDeserializationSettings { UnknownResourceHandling = UnknownResourceTypeHandling.Throw }));
    }

    [Fact]
    public void ReadsListDocumentsIntoListsAndSingleOrLists()
    {
        // quantity arrives as the string "3" and is converted to int; the second line has no
        // attributes, so its Quantity stays 0.
        var doc = JsonConvert.DeserializeObject<JsonApiDocument>("""
            {"data":[{"id":"1","type":"orderLines","attributes":{"quantity":"3"}},{"id":"2","type":"orderLines"}]}
            """, NewtonsoftDefaultSettings.DefaultSerializerSettings);

        Assert.Equal(new[] { 3, 0 }, doc.ToObject<List<OrderLine>>().Select(l => l.Quantity));
        // A JSON array keeps IsSingle false in SingleOrList, here with 2 items.
        var singleOrList = (SingleOrList<ObjectSubset<OrderLine>>)doc.ToObject(typeof(SingleOrList<ObjectSubset<OrderLine>>));
        Assert.False(singleOrList.IsSingle);
        Assert.Equal(2, singleOrList.Count);
        // An empty document yields an empty list for a list target but null for a single-subset
        // target.
        Assert.Empty(JsonApiDocument.Empty.ToObject<List<OrderLine>>());
        Assert.Null(JsonApiDocument.Empty.ToObject<ObjectSubset<OrderLine>>());
        var mixed = JsonConvert.DeserializeObject<JsonApiDocument>("""
            {"data":[{"id":"1","type":"orderLines"},{"id":"5","type":"gadgets"}]}
            """, NewtonsoftDefaultSettings.DefaultSerializerSettings);
        Assert.Equal(new[] { 1 }, mixed.ToObject<List<OrderLine>>().Select(l => l.Id));

        // The byte array round-trips through Newtonsoft, including a zero byte and a value above
        // 0x7F.
        var stamped = JsonApiDocumentSerializationExtensions.ToJsonApiDocument(new Customer { CustomerId = CustomerId, Stamp = new byte[] { 0, 7, 0xD1 } }, new JsonApiSerializationSettings());
        var json = JsonConvert.SerializeObject(stamped, NewtonsoftDefaultSettings.DefaultSerializerSettings);
        Assert.Equal(new byte[] { 0, 7, 0xD1 }, JsonConvert.DeserializeObject<JsonApiDocument>(json, NewtonsoftDefaultSettings.DefaultSerializerSettings).ToObject<Customer>().Stamp);
    }

    [Fact]
    public void ConversionErrorsNameTheProperty()
    {
        // "many" cannot become an int; the exception message starts with the JSON property name.
        var doc = StjSerializer.Deserialize<JsonApiDocument>("""{"data":{"id":"1","type":"orderLines","attributes":{"quantity":"many"}}}""", MicrosoftJsonApiOptions.Options);
        var ex = Assert.Throws<System.Text.Json.JsonException>(() => doc.ToObject<OrderLine>());
        Assert.StartsWith("Property 'quantity'", ex.Message);
    }

    [Fact]
    public void ThrowOnErrorsRaisesTheDocumentErrors()
    {
        // With no errors this returns without throwing.
        new JsonApiDocument().ThrowOnErrors();
        var doc = new JsonApiDocument { Errors = new List<Error> { new() { Id = "gone", Status = 410 } } };
        var ex = Assert.Throws<JsonErrorException>(() => doc.ThrowOnErrors());
        Assert.Equal("gone", Assert.Single(ex.Errors).Id);
    }

    [Fact]
    public async Task ReadsResponsesThroughTheMediaFormatter()
    {
        // The request is attached so that an error built from the response can name the method and
        // URI.
        var request = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1/orders/7");
        var ok = new HttpResponseMessage(HttpStatusCode.OK) { RequestMessage = request, Content = new StringContent(OrderDocument, Encoding.UTF8, JsonApiDocument.JSON_API_MIME_TYPE) };
        Assert.Equal("orders", (await ok.ToJsonApiDocumentAsync()).Data.Single().Type);

        // A non-JSON:API 500 body is not parsed. Instead it yields a document with one
        // unexpected-server-error entry whose detail carries the request line and the raw HTML.
        var html = new HttpResponseMessage(HttpStatusCode.InternalServerError) { RequestMessage = request, Content = new StringContent("<h1>boom</h1>", Encoding.UTF8, "text/html") };
        var error = Assert.Single((await html.ToJsonApiDocumentAsync()).Errors);
        Assert.Equal(("unexpected-server-error", 500), (error.Id, error.Status));
        Assert.Contains("GET http://127.0.0.1/orders/7", error.Detail);
        Assert.Contains("<h1>boom</h1>", error.Detail);

        // Settings with metadata show that the formatter writes DocumentMetaData into meta even
        // for an empty document.
        var formatter = new MicrosoftJsonApiMediaFormatter(new JsonApiSettings { SerializationSettings = { DocumentMetaData = new Dictionary<string, string> { ["api"] = "1" } } });
        var content = new ObjectContent<JsonApiDocument>(JsonApiDocument.Empty, formatter);
        // Empty serializes data as an empty array and leaves included and errors as explicit
        // nulls.
        Assert.Equal("""{"meta":{"api":"1"},"data":[],"included":null,"errors":null}""", await content.ReadAsStringAsync());
        // The formatter only writes JsonApiDocument; a string content fails when read.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new ObjectContent<string>("x", formatter).ReadAsStringAsync());
    }

    [Fact]
    public void ContextBaseUriDropsThePath()
    {
        // The URI keeps its scheme, host and non-default port; path, query and fragment are
        // dropped, and a trailing slash is added.
        var context = new Context(new JsonApiSettings(), new Dictionary<string, object>(), new Uri("https://api.example.test:8443/orders/7?page=2#top"));
        Assert.Equal("https://api.example.test:8443/", context.BaseUri);
    }
}

internal static class SubsetTestExtensions
{
    public static ObjectSubset<OrderLine> ToSubsetWithoutId(this OrderLine line)
    {
        var subset = new ObjectSubset<OrderLine>();
        subset.SetAttribute(x => x.Description, line.Description);
        return subset;
    }
}
