/*
 * End-to-end tests that drive a backend process over HTTP and check the results through the test
 * server and the backend's output. The test server starts once for the class through the fixture.
 * Each test starts its own backend with its own port and app folder, so every backend writes its
 * own helper id. Backend events are read as whole lines from standard output. WaitForLine removes
 * lines from the queue as it reads them, so the order of the waits matters. Printed jobs are
 * detected by counting the PDF files in the user's PDF folder before and after.
 */
using System.Net;
using System.Text.Json;
using System.Web;
using Xunit;

namespace CloudPrintClientBackend.Tests;

/// <summary>
/// Shares one server and one ServerClient across all tests, so server state such as jobs and host
/// reports builds up from test to test.
/// </summary>
public class BackendTests : IClassFixture<CloudPrintSetup>
{
    /// <summary>
    /// These are the exact output lines the backend prints for its state changes. WaitForLine
    /// compares whole lines for equality.
    /// </summary>
    private const string LoggedIn = "inFlow::ClientBackend::LoggedIn";
    private const string LoggedOut = "inFlow::ClientBackend::LoggedOut";
    private const string Offline = "inFlow::ClientBackend::Offline";

    private readonly CloudPrintSetup _setup;

    public BackendTests(CloudPrintSetup setup) => _setup = setup;

    /// <summary>
    /// Asserts that the login POST returns OK, then waits up to WaitForLine's default of 30 seconds
    /// for a LoggedIn line.
    /// </summary>
    private static async Task LoginAsync(Backend backend)
    {
        var response = await backend.Client.PostAsync("login", null);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.True(backend.Program.WaitForLine(LoggedIn), "no LoggedIn event");
    }

    /// <summary>
    /// Finds this backend's report by the helper id saved in its own inflow.key file. Single throws
    /// if the server holds no matching report, or more than one.
    /// </summary>
    private async Task<JsonElement> HostReportAsync(Backend backend)
    {
        var helperId = File.ReadAllText(Path.Combine(backend.AppDirectory, "inflow.key")).Trim();
        var hosts = JsonDocument.Parse(await _setup.ServerClient.GetStringAsync("test/print-hosts")).RootElement;
        return hosts.EnumerateArray().Single(h => h.GetProperty("report").GetProperty("print_helper_id").GetString() == helperId);
    }

    private static string PdfFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

    /// <summary>
    /// Gives 0 when the folder does not exist yet, so the first printed file still counts as
    /// growth.
    /// </summary>
    private static int PdfCount() => Directory.Exists(PdfFolder) ? Directory.GetFiles(PdfFolder, "*.pdf").Length : 0;

    /// <summary>
    /// Submits one portrait copy of the test PNG to the PDF printer on A4. One test reads pushed_to
    /// from the response body.
    /// </summary>
    private Task<HttpResponseMessage> SubmitJobAsync() => _setup.ServerClient.PostAsync("test/print-jobs", new StringContent(
        JsonSerializer.Serialize(new { printer_name = "PDF", paper_name = "A4", landscape = false, copies = 1, file_data = TestImage.Base64Png }),
        System.Text.Encoding.UTF8, "application/json"));

    [Fact]
    public async Task GetPrintersListsThisMachinesQueuesWithPaperSizes()
    {
        using var backend = await _setup.StartBackendAsync();
        var printers = JsonDocument.Parse(await backend.Client.GetStringAsync("get-printers")).RootElement;
        var pdf = printers.EnumerateArray().Single(p => p.GetProperty("name").GetString() == "PDF");
        // The PDF queue must list A4, and A4 must report a width of 826.
        Assert.Contains(pdf.GetProperty("paperSizes").EnumerateArray(), p => p.GetProperty("name").GetString() == "A4" && p.GetProperty("width").GetInt32() == 826);
    }

    [Fact]
    public async Task LoginUrlAsksForACodeWithAnS256Challenge()
    {
        // Without a browser on PATH, the backend can hand out the URL but cannot open it.
        using var backend = await _setup.StartBackendAsync(withBrowser: false);
        var url = new Uri(await backend.Client.GetStringAsync("login-url"));
        var query = HttpUtility.ParseQueryString(url.Query);
        Assert.Equal(_setup.ServerUrl + "/connect/authorize", url.GetLeftPart(UriPartial.Path));
        Assert.Equal(("code", "S256", backend.Url + "/callback"), (query["response_type"], query["code_challenge_method"], query["redirect_uri"]));
        Assert.Equal(new[] { "openid", "CloudPrint", "email", "offline_access" }, query["scope"].Split(' '));
        // The S256 challenge is the SHA-256 hash (32 bytes) in base64url without padding, which is
        // 43 characters.
        Assert.Equal(43, query["code_challenge"].Length);
        Assert.False(string.IsNullOrEmpty(query["client_id"]));

        var login = await backend.Client.PostAsync("login", null);
        // With PATH pointing nowhere, opening the link fails, and the backend answers 418 with its
        // error text.
        Assert.Equal((HttpStatusCode)418, login.StatusCode);
        Assert.StartsWith("Unexpected error occurred while trying to open login link", await login.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task CallbackSignsInConnectsReportsPrintersAndPrintsPendingJobs()
    {
        using var backend = await _setup.StartBackendAsync();
        // The callback page shows the current sign-in state, whatever the code says. Before login,
        // a refused code shows signed-out. After login (the end of this test), the same call shows
        // signed-in.
        var refused = await backend.Client.GetStringAsync("callback?code=refused");
        Assert.Contains("Signed out", refused);

        var before = PdfCount();
        // The job is submitted before login, so it is still waiting when the backend connects. It
        // must be printed without being pushed again.
        await SubmitJobAsync();
        await LoginAsync(backend);

        var report = (await HostReportAsync(backend)).GetProperty("report");
        Assert.Equal(Environment.MachineName, report.GetProperty("print_host_name").GetString());
        Assert.False(string.IsNullOrEmpty(report.GetProperty("connection_id").GetString()));
        Assert.Contains(report.GetProperty("printers").EnumerateArray(), p => p.GetProperty("name").GetString() == "PDF");
        Assert.True(RunningProgram.WaitFor(() => PdfCount() > before), "the pending job did not come out of the PDF queue");

        Assert.Contains("Signed in", await backend.Client.GetStringAsync("callback?code=refused"));
    }

    [Fact]
    public async Task CallbackWithoutALinkToTheApiTellsOffline()
    {
        // The API address is a free port with nothing listening, so sign-in succeeds but the link
        // to the API cannot be made.
        using var backend = await _setup.StartBackendAsync(apiUrl: $"http://127.0.0.1:{RunningProgram.FreePort()}", withBrowser: false);
        var authorize = await backend.Client.GetStringAsync("login-url");
        // Redirects are turned off so the test can read the authorize response's Location itself
        // and follow it the way a browser reaches the callback.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var redirect = (await browser.GetAsync(authorize)).Headers.Location;

        Assert.Contains("Signed in", await browser.GetStringAsync(redirect));
        Assert.True(backend.Program.WaitForLine(Offline));

        var reconnect = await backend.Client.PostAsync("reconnect", null);
        // Reconnect still cannot reach the API. It answers 503 and prints another Offline line,
        // which the second wait needs because the first one was already consumed.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, reconnect.StatusCode);
        Assert.True(backend.Program.WaitForLine(Offline));
    }

    [Fact]
    public async Task HubPrintsPushedJobsAndAsksForPrinterInfo()
    {
        using var backend = await _setup.StartBackendAsync();
        await LoginAsync(backend);

        var before = PdfCount();
        var submitted = JsonDocument.Parse(await (await SubmitJobAsync()).Content.ReadAsStringAsync()).RootElement;
        // A pushed_to count above zero shows the server had at least one live connection to send
        // the job to.
        Assert.True(submitted.GetProperty("pushed_to").GetInt32() > 0);
        Assert.True(RunningProgram.WaitFor(() => PdfCount() > before), "the job did not come out of the PDF queue");

        var reportedAt = (await HostReportAsync(backend)).GetProperty("reported_at").GetDateTime();
        await _setup.ServerClient.PostAsync("test/get-printer-info", null);
        // WaitFor takes a Func<bool>, so the report is fetched synchronously through Result on
        // each poll until its reported_at moves past the earlier value.
        Assert.True(RunningProgram.WaitFor(() => HostReportAsync(backend).Result.GetProperty("reported_at").GetDateTime() > reportedAt), "no new printer report");
    }

    [Fact]
    public async Task ReconnectChecksTheTokenRefreshesOnceAndRelinks()
    {
        using var backend = await _setup.StartBackendAsync();
        // With no tokens, reconnect answers 401 and the backend prints LoggedOut.
        Assert.Equal(HttpStatusCode.Unauthorized, (await backend.Client.PostAsync("reconnect", null)).StatusCode);
        Assert.True(backend.Program.WaitForLine(LoggedOut));

        await LoginAsync(backend);
        await _setup.ServerClient.PostAsync("test/revoke-access-tokens", null);
        // After the server revokes the access tokens, reconnect must still return OK, which means
        // it got new tokens.
        Assert.Equal(HttpStatusCode.OK, (await backend.Client.PostAsync("reconnect", null)).StatusCode);
        // The old link closing (Offline) must come before the new LoggedIn. Any LoggedIn printed
        // earlier is dropped while waiting for Offline.
        Assert.True(backend.Program.WaitForLine(Offline), "the old link was not closed");
        Assert.True(backend.Program.WaitForLine(LoggedIn));
    }

    [Fact]
    public async Task LogoutDropsTheLinkAndTheTokens()
    {
        using var backend = await _setup.StartBackendAsync();
        await LoginAsync(backend);

        Assert.Equal(HttpStatusCode.OK, (await backend.Client.PostAsync("logout", null)).StatusCode);
        Assert.True(backend.Program.WaitForLine(LoggedOut));
        // A second LoggedOut line is expected. The first wait consumed the first one.
        Assert.True(backend.Program.WaitForLine(LoggedOut), "the browser did not come back to logged-out");
        Assert.Equal(HttpStatusCode.Unauthorized, (await backend.Client.PostAsync("reconnect", null)).StatusCode);
        Assert.Contains("Signed out", await backend.Client.GetStringAsync("logged-out"));
    }

    [Fact]
    public async Task ShutdownEndsTheProcess()
    {
        using var backend = await _setup.StartBackendAsync();
        await LoginAsync(backend);
        // The process ends without a usable answer, so the POST fails with HttpRequestException.
        // The exit code must then be 0 within 30 seconds.
        await Assert.ThrowsAsync<HttpRequestException>(() => backend.Client.PostAsync("shutdown", null));
        Assert.Equal(0, backend.Program.WaitForExit(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task PagesRender()
    {
        // The auth address is a free port with nothing listening. Pages still render, but login
        // fails with a 500.
        using var backend = await _setup.StartBackendAsync(authUrl: $"http://127.0.0.1:{RunningProgram.FreePort()}");
        Assert.Contains("Signed in", await backend.Client.GetStringAsync("Success"));
        Assert.Contains("Signed out", await backend.Client.GetStringAsync("LoggedOut"));
        Assert.Contains("Request ID", await backend.Client.GetStringAsync("Error"));
        var login = await backend.Client.PostAsync("login", null);
        Assert.Equal(HttpStatusCode.InternalServerError, login.StatusCode);
        Assert.Contains("An error occurred", await login.Content.ReadAsStringAsync());
    }

    [Fact]
    public void GetPrintableAreaEndsWithThePlatformGuardOffWindows()
    {
        // Runs the backend dll directly with a command and printer arguments instead of starting
        // the web host. The test expects a nonzero exit and PlatformNotSupportedException on
        // standard error.
        using var program = new RunningProgram(RunningProgram.BackendDll, new[] { "get-printable-area", "--PrinterName=PDF", "--PaperName=A4" });
        Assert.NotEqual(0, program.WaitForExit(TimeSpan.FromSeconds(60)));
        Assert.Contains(program.Errors, line => line.Contains("PlatformNotSupportedException"));
    }
}

/// <summary>
/// The image is used as the file data of every submitted job.
/// </summary>
internal static class TestImage
{
    /// <summary>
    /// A 2x2 red PNG.
    /// </summary>
    public const string Base64Png = "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAEElEQVR4nGO4IyICRAwQCgAfngQRsu1RiQAAAABJRU5ErkJggg==";
}
