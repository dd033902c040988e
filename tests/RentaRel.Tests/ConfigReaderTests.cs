/*
 * Runs the configuration reader program through ProgramRunner on JSON files written to a temporary
 * directory. Each test checks the exit code, standard output and standard error. Requested keys
 * are printed as key=value lines in request order. Argument and parse errors go to standard error,
 * each with its own exit code.
 */
using static RentaRel.Tests.ProgramRunner;

namespace RentaRel.Tests;

public class ConfigReaderTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own directory, which Dispose removes with its contents after the
    /// test.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cfgreader").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string WriteConfig(string json)
    {
        var path = Path.Combine(_dir, "config.json");
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public void PrintsKeyValueLinesForRequestedKeys()
    {
        var path = WriteConfig("""{ "Site": { "Port": 8443, "ExternalHostName": "sign.example.com" } }""");

        var (code, stdout, _) = Run(ConfigReader, "--configPath", path, "--keys", "Site.ExternalHostName|Site.Port");

        Assert.Equal(0, code);
        // Output follows the order of the keys given, not the file, and ends each line with \n.
        Assert.Equal("Site.ExternalHostName=sign.example.com\nSite.Port=8443\n", stdout);
    }

    [Fact]
    public void PrintsEveryValueKindInRequestOrder()
    {
        // The file uses a comment and trailing commas, so the reader is expected to accept both.
        var path = WriteConfig("""
            {
              // hand-edited
              "Name": "signer",
              "Ratio": 1.50,
              "On": true,
              "Off": false,
              "Nothing": null,
              "Hosts": ["a", "b"],
              "Mixed": ["a", 1],
              "Site": { "Tls": { "Port": 443, }, },
            }
            """);

        var (code, stdout, _) = Run(ConfigReader, "--configPath", path,
            "--keys", "Site.Tls.Port | Name|Ratio|On|Off|Nothing|Hosts|Mixed|Missing|Name.Deeper");

        Assert.Equal(0, code);
        // Spaces around separators are ignored. Numbers keep their written form, like 1.50, and
        // booleans are lower case. String arrays are joined with commas. Null, a mixed array, a
        // missing key and a path through a string each print an empty value.
        Assert.Equal("Site.Tls.Port=443\nName=signer\nRatio=1.50\nOn=true\nOff=false\nNothing=\nHosts=a,b\nMixed=\nMissing=\nName.Deeper=\n", stdout);
    }

    [Theory]
    [InlineData(new string[0], 2, "--configPath is required.")]
    [InlineData(new[] { "--configPath", "c.json" }, 2, "--keys is required.")]
    [InlineData(new[] { "--keys", "a" }, 2, "--configPath is required.")]
    [InlineData(new[] { "--verbose" }, 2, "Unknown argument '--verbose'.")]
    [InlineData(new[] { "--keys", "a", "--configPath" }, 2, "Argument '--configPath' requires a value.")]
    [InlineData(new[] { "--keys", "a", "--keys", "b" }, 2, "--keys was specified more than once.")]
    [InlineData(new[] { "--configPath", "c.json", "--keys", " | |" }, 2, "--keys must contain at least one non-empty key.")]
    [InlineData(new[] { "--configPath", "c.json", "--keys", "a|.a" }, 4, "Invalid key '.a'")]
    [InlineData(new[] { "--configPath", "c.json", "--keys", "a..b" }, 4, "Invalid key 'a..b'")]
    [InlineData(new[] { "--configPath", "missing.json", "--keys", "a" }, 1, "does not exist.")]
    public void RefusesBadArgumentsWithTheirExitCodes(string[] args, int expected, string message)
    {
        WriteConfig("{}");
        // Replaces c.json with the file written above and puts other .json names in the temp
        // directory, so missing.json does not exist.
        var resolved = args.Select(a => a.EndsWith(".json") ? Path.Combine(_dir, a == "c.json" ? "config.json" : a) : a).ToArray();

        var (code, stdout, stderr) = Run(ConfigReader, resolved);

        // Argument errors exit with 2, malformed keys with 4 and a missing file with 1. In every
        // case, no a= line may appear on standard output.
        Assert.Equal(expected, code);
        Assert.Contains(message, stderr);
        Assert.DoesNotMatch("(?m)^a=", stdout);
    }

    [Fact]
    public void InvalidJsonIsAnArgumentError()
    {
        var path = WriteConfig("{ \"a\": ");

        var (code, stdout, stderr) = Run(ConfigReader, "--configPath", path, "--keys", "a");

        // Unparsable JSON counts as an argument error with exit code 2 and leaves standard output
        // empty.
        Assert.Equal(2, code);
        Assert.Contains("Failed to parse", stderr);
        Assert.Equal(string.Empty, stdout);
    }

    [Fact]
    public void HelpPrintsUsage()
    {
        var (code, stdout, _) = Run(ConfigReader, "--help");

        Assert.Equal(0, code);
        Assert.StartsWith("Usage: RentaRel.Signotaur.ConfigurationReader.exe --configPath <file>", stdout);
    }
}
