/*
 * Hosts a real ASP.NET Core app on a loopback port with one controller and checks the JSON:API
 * input and output formatters end to end over HTTP. StartAsync clears MVC's default formatters
 * before the test's callback adds its own. It registers JsonApiSettings with document metadata as
 * a singleton and turns a JsonErrorException into a plain status-and-id response. Each test owns
 * the returned app and disposes it with await using.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Renrenex.Json.Tests;

/// <summary>
/// Echoes the posted line with Quantity raised by one and attaches Total metadata; a null body
/// gives 204.
/// </summary>
public class FormatterTestController : ControllerBase
{
    [HttpPost("lines")]
    public IActionResult Post([FromBody] OrderLine line)
    {
        if (line == null) return NoContent();
        // With the formatters under test, this metadata reaches the client as an X-Total header.
        MetadataHelper.AddMetadata(HttpContext, "Total", "1");
        // The increment proves the response came through the action: quantity 1 in becomes 2 out.
        line.Quantity++;
        return Ok(line);
    }
}

public class FormatterTests
{
    private static async Task<(WebApplication app, HttpClient client)> StartAsync(Action<MvcOptions> formatters)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the OS pick a free port; the actual bound address is read back after start.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // The "api" entry is echoed as an X-api header by the Microsoft output formatter.
        builder.Services.AddSingleton(new JsonApiSettings { SerializationSettings = { DocumentMetaData = new Dictionary<string, string> { ["api"] = "1" } } });
        builder.Services.AddControllers(options =>
        {
            // Clearing first ensures that only the formatters the test adds can read or write
            // bodies.
            options.InputFormatters.Clear();
            options.OutputFormatters.Clear();
            formatters(options);
        }).AddApplicationPart(typeof(FormatterTestController).Assembly);
        var app = builder.Build();
        // As a host app does: a JsonErrorException answers with its first error's status and id.
        app.Use(async (context, next) =>
        {
            try { await next(); }
            catch (JsonErrorException ex)
            {
                context.Response.StatusCode = ex.Errors[0].Status;
                await context.Response.WriteAsync(ex.Errors[0].Id);
            }
        });
        app.MapControllers();
        await app.StartAsync();
        // Only after StartAsync does the addresses feature hold the real port chosen for port 0.
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        return (app, new HttpClient { BaseAddress = new Uri(address) });
    }

    /// <summary>
    /// The request body is always labelled JSON:API; only the Accept header varies between tests.
    /// </summary>
    private static HttpRequestMessage Post(string body, string accept) => new(HttpMethod.Post, "lines")
    {
        Content = new StringContent(body, Encoding.UTF8, JsonApiDocument.JSON_API_MIME_TYPE),
        Headers = { Accept = { new MediaTypeWithQualityHeaderValue(accept) } }
    };

    private const string LineDocument = """{"data":{"id":"3","type":"orderLines","attributes":{"description":"Pen","quantity":1}}}""";

    [Fact]
    public async Task MicrosoftFormattersReadAndWriteJsonApi()
    {
        var (app, client) = await StartAsync(o =>
        {
            o.InputFormatters.Add(new MicrosoftJsonApiInputFormatter());
            o.OutputFormatters.Add(new MicrosoftJsonApiOutputFormatter());
        });
        await using var _ = app;

        var response = await client.SendAsync(Post(LineDocument, JsonApiDocument.JSON_API_MIME_TYPE));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(JsonApiDocument.JSON_API_MIME_TYPE, response.Content.Headers.ContentType.MediaType);
        Assert.Equal(new[] { "1" }, response.Headers.GetValues("X-Total"));
        Assert.Equal(new[] { "1" }, response.Headers.GetValues("X-api"));
        var line = (await response.ToJsonApiDocumentAsync()).ToObject<OrderLine>();
        Assert.Equal((3, "Pen", 2), (line.Id, line.Description, line.Quantity));

        // Truncated JSON makes the input formatter raise a JsonErrorException, which the
        // middleware answers with 400 and malformed-request-json.
        var malformed = await client.SendAsync(Post("{\"data\":", JsonApiDocument.JSON_API_MIME_TYPE));
        Assert.Equal(HttpStatusCode.BadRequest, malformed.StatusCode);
        Assert.Equal("malformed-request-json", await malformed.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task NewtonsoftInputAndApplicationJsonOutput()
    {
        var (app, client) = await StartAsync(o =>
        {
            o.InputFormatters.Add(new NewtonsoftJsonApiInputFormatter());
            o.OutputFormatters.Add(new ApplicationJsonOutputFormatter());
        });
        await using var _ = app;

        // The application/json output is the bare object with camelCase names and no JSON:API
        // envelope, while the X-Total metadata header is still sent.
        var response = await client.SendAsync(Post(LineDocument, "application/json"));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("application/json", response.Content.Headers.ContentType.MediaType);
        Assert.Equal(new[] { "1" }, response.Headers.GetValues("X-Total"));
        Assert.Equal("""{"id":3,"description":"Pen","quantity":2}""", await response.Content.ReadAsStringAsync());

        // A 50,000-character description still reads and writes intact through the Newtonsoft
        // input formatter.
        var large = await client.SendAsync(Post(LineDocument.Replace("Pen", new string('p', 50_000)), "application/json"));
        Assert.Equal(HttpStatusCode.OK, large.StatusCode);
        Assert.Contains(new string('p', 50_000), await large.Content.ReadAsStringAsync());
        // A literal null body binds as a null line, so the action returns NoContent.
        Assert.Equal(HttpStatusCode.NoContent, (await client.SendAsync(Post("null", "application/json"))).StatusCode);
    }
}
