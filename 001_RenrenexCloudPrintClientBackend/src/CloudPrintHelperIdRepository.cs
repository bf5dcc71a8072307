/*
 * Provides one GUID per installation, fixed for the life of the object: the constructor resolves
 * it once, and GetPrintHelperId only returns the cached value. When TAURI_INFLOW_DEBUG parses as
 * true, the value is a hardcoded GUID. Otherwise it comes from the first line of inflow.key in
 * AppDirectory. Failing that, it is a fresh GUID that SetPrintHelperId writes to that file,
 * creating the directory first when it is absent.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Renrenex.CloudPrint.Client.Backend;

/// <summary>
///This class is responsible for dealing with the unique id for instances of the client.
/// </summary>
public class CloudPrintHelperIdRepository
{
    private readonly CloudPrintClientOptions _cloudPrintClientOptions;
    private readonly ILogger<CloudPrintHelperIdRepository> _logger;
    private readonly Guid _printHelperId;
    private readonly string printHelperIdFileName = "inflow.key";

    public CloudPrintHelperIdRepository(
        IOptions<CloudPrintClientOptions> cloudPrintClientOptions,
        ILogger<CloudPrintHelperIdRepository> logger)
    {
        _logger = logger;
        _cloudPrintClientOptions = cloudPrintClientOptions.Value;
        // Resolved eagerly, so any file error that escapes GetOrCreatePrintHelperId surfaces from
        // the constructor.
        _printHelperId = GetOrCreatePrintHelperId();
    }

    public Guid GetPrintHelperId()
    {
        return _printHelperId;
    }

    private Guid GetOrCreatePrintHelperId()
    {
        var debuggingEnv = Environment.GetEnvironmentVariable("TAURI_INFLOW_DEBUG");

        // bool.TryParse accepts only true or false, ignoring case; an unset variable or any other
        // text falls through to the file logic.
        if (bool.TryParse(debuggingEnv, out var isDebugging) && isDebugging)
        {
            _logger.LogInformation("Debugging, using hardcoded printHelperId");
            return Guid.Parse("87D1DE82-7975-4CD6-AB9F-650D7F09531A");
        }

        // Made up front and returned only when no valid id can be read from the file.
        var printHelperId = Guid.NewGuid();
        var path = Path.Join(
            _cloudPrintClientOptions.AppDirectory,
            printHelperIdFileName);
        _logger.LogInformation("printHelperId file path: " + path);

        if (Directory.Exists(_cloudPrintClientOptions.AppDirectory))
        {
            _logger.LogInformation("App directory exists: " + _cloudPrintClientOptions.AppDirectory);
            if (File.Exists(path))
            {
                _logger.LogInformation("Found printHelperId file, attempting to load into memory");
                try
                {
                    // An empty file gives null, which does not parse, so the new id is saved.
                    var readResults = File.ReadAllLines(path).ToList()
                        // Explicitly grab the first result. 
                        .FirstOrDefault();

                    var didParseId = Guid.TryParse(readResults, out Guid fileHelperId);

                    if (didParseId)
                    {
                        return fileHelperId;
                    }

                    // The content did not parse, so the file is overwritten with the new id, and
                    // control falls through to return that same id.
                    SetPrintHelperId(printHelperId);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Error loading printHelperId file");
                }
            }
            else
            {
                try
                {
                    SetPrintHelperId(printHelperId);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Error saving printHelperId file");
                }
            }
        }
        else
        {
            // This branch has no try, so a failure to create the directory or write the file
            // propagates out of the constructor.
            SetPrintHelperId(printHelperId);
        }

        return printHelperId;
    }

    private void SetPrintHelperId(Guid printHelperId)
    {
        if (!Directory.Exists(_cloudPrintClientOptions.AppDirectory))
        {
            Directory.CreateDirectory(_cloudPrintClientOptions.AppDirectory);
        }

        var path = Path.Join(
            _cloudPrintClientOptions.AppDirectory,
            printHelperIdFileName);

        _logger.LogInformation("Saving printHelperId file");
        // An existing file is deleted and then rewritten; any failure in either step is logged and
        // rethrown to the caller.
        if (File.Exists(path))
        {
            try
            {
                File.Delete(path);
                File.WriteAllLines(path, new List<string>() { printHelperId.ToString() });
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error deleting printHelperId file. Failed to write printHelperId to file");
                throw;
            }
        }
        else
        {
            File.WriteAllLines(path, new List<string>() { printHelperId.ToString() });
        }
    }
}
