/*
 * Starts the cloud print client backend: settings from configuration (environment variables and
 * --Name=value arguments replace the defaults of CloudPrintClientOptions), the service listening
 * on CloudPrintBackendApiUrl, and log output on standard error so that standard output carries
 * only the events for the shell. The verb get-printable-area runs PrintLib.GetPrintableArea
 * instead, which writes its JSON on standard output.
 */
using Renrenex.CloudPrint.Client.Backend;
using Renrenex.CloudPrint.Client.Backend.GetPrintableArea;
using Renrenex.CloudPrint.Client.Backend.Helpers;
using Renrenex.CloudPrint.Client.Backend.Print;

if (args.FirstOrDefault() == "get-printable-area")
{
    var printableAreaOptions = new ConfigurationBuilder().AddCommandLine(args.Skip(1).ToArray()).Build().Get<GetPrintableAreaOptions>() ?? new GetPrintableAreaOptions();
    PrintLib.GetPrintableArea(printableAreaOptions);
    return;
}

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);
builder.Services.Configure<CloudPrintClientOptions>(builder.Configuration);
var cloudPrintClientOptions = builder.Configuration.Get<CloudPrintClientOptions>() ?? new CloudPrintClientOptions();
builder.WebHost.UseUrls(cloudPrintClientOptions.CloudPrintBackendApiUrl);

builder.Services.AddControllersWithViews();
builder.Services.AddRazorPages();
builder.Services.AddHttpClient();
builder.Services.AddTransient<AuthorizationAndRetryHandler>();
builder.Services.AddHttpClient(HttpClients.WithAuthorizationAndRetry).AddHttpMessageHandler<AuthorizationAndRetryHandler>();
builder.Services.AddSingleton<OpenIDCodeGenerator>();
builder.Services.AddSingleton<CloudPrintAccessTokenRepository>();
builder.Services.AddSingleton<CloudPrintHelperIdRepository>();
builder.Services.AddSingleton<ConnectivityHelper>();
builder.Services.AddSingleton<PrintJobsHelper>();
builder.Services.AddSingleton<PrinterInformationHelper>();
builder.Services.AddSingleton<SignalRClient>();

var app = builder.Build();
app.UseExceptionHandler("/Error");
app.MapControllers();
app.MapRazorPages();
app.Run();
