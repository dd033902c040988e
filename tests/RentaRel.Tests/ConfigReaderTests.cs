using static RentaRel.Tests.ProgramRunner;

namespace RentaRel.Tests;

public class ConfigReaderTests : IDisposable
{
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
        Assert.Equal("Site.ExternalHostName=sign.example.com\nSite.Port=8443\n", stdout);
    }
}
