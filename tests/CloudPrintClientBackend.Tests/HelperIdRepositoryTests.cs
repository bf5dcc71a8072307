/*
 * Tests that the print helper id is created once, saved to inflow.key in the app folder, and read
 * back by later instances. A missing folder, an empty file or a file without a GUID each end in an
 * id that a second instance reads back unchanged.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Renrenex.CloudPrint.Client.Backend;
using Xunit;

namespace CloudPrintClientBackend.Tests;

public class HelperIdRepositoryTests
{
    /// <summary>
    /// Each call builds a new instance, so the only thing two calls share is the key file.
    /// </summary>
    private static CloudPrintHelperIdRepository Repository(string appDirectory)
        => new(Options.Create(new CloudPrintClientOptions { AppDirectory = appDirectory }), NullLogger<CloudPrintHelperIdRepository>.Instance);

    [Fact]
    public void TheIdIsMadeOnceAndKeptAcrossStarts()
    {
        // The app subfolder does not exist yet, so the repository has to create it.
        var appDirectory = Path.Combine(Directory.CreateTempSubdirectory().FullName, "app");
        var id = Repository(appDirectory).GetPrintHelperId();
        Assert.Equal(id, Repository(appDirectory).GetPrintHelperId());
        Assert.Equal(id.ToString(), File.ReadAllText(Path.Combine(appDirectory, "inflow.key")).Trim());
    }

    [Theory]
    [InlineData("")]
    [InlineData("not a guid\n")]
    public void AnUnreadableKeyFileIsReplacedByAKeptId(string content)
    {
        var appDirectory = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(appDirectory, "inflow.key"), content);
        var id = Repository(appDirectory).GetPrintHelperId();
        Assert.Equal(id, Repository(appDirectory).GetPrintHelperId());
    }
}
