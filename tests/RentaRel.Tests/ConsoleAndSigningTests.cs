/*
 * Checks the console banner layout and how the logging helpers choose a console theme, then signs
 * and verifies XML with the RSA SHA-256 signature description. The theme tests change process-wide
 * state, so each one sets the mode it needs first and puts Console.Out and NO_COLOR back in
 * finally blocks.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using RentaRel.Signotaur.Common.Logging;
using RentaRel.Signotaur.Common.Signing;
using Serilog.Sinks.SystemConsole.Themes;

namespace RentaRel.Tests;

public class ConsoleAndSigningTests
{
    [Fact]
    public void BannerRowsAreAllOneWidth()
    {
        // Colour is off so the captured rows hold only visible characters and their lengths can be
        // compared.
        ConsoleThemes.SetTheme(["--no-color"]);
        var original = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            BannerBox.Write([BannerBox.Title("Signotaur"), BannerBox.Body(" ready")], [BannerBox.Muted(new string('m', 80))]);
        }
        finally
        {
            Console.SetOut(original);
        }

        var rows = output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(4, rows.Length);
        // The 80-character muted line is the widest, and every row, borders included, is expected
        // at 87 characters: 85 dashes between two plus signs.
        Assert.All(rows, row => Assert.Equal(87, row.Length));
        Assert.Equal("+" + new string('-', 85) + "+", rows[0]);
        Assert.StartsWith("|   Signotaur ready ", rows[1]);
    }

    /// <summary>
    /// Case by case: --theme beats config no-color, --nc beats --theme, config no-color beats the
    /// config theme, the config theme is trimmed and matched without case, and an unknown name
    /// gives General.
    /// </summary>
    [Theory]
    [InlineData("light", true, new[] { "--theme", "dark" }, ConsoleThemeMode.Dark)]
    [InlineData("dark", null, new[] { "--nc", "--theme", "light" }, ConsoleThemeMode.None)]
    [InlineData("light", true, new string[0], ConsoleThemeMode.None)]
    [InlineData(" Light ", false, new string[0], ConsoleThemeMode.Light)]
    [InlineData("dark", null, new[] { "--theme", "'purple'" }, ConsoleThemeMode.General)]
    public void ThemeFlagBeatsConfigNoColorBeatsConfigTheme(string configTheme, bool? configNoColor, string[] args, ConsoleThemeMode expected)
    {
        ConsoleThemes.SetTheme(configTheme, configNoColor, args);

        Assert.Equal(expected, ConsoleThemes.ThemeMode);
    }

    [Fact]
    public void NoColorTurnsThemesAndHelpStyleOff()
    {
        ConsoleThemes.SetTheme(["--theme", "dark"]);
        Assert.NotSame(ConsoleTheme.None, ConsoleThemes.SelectTheme());
        Assert.NotNull(ConsoleThemes.BuildHelpProviderStyle());
        Assert.Same(ConsoleTheme.None, ConsoleThemes.SelectTheme(ConsoleThemeMode.None));

        // NO_COLOR overrides even an explicit Dark mode; it is cleared in finally because the
        // variable is shared by the whole test process.
        Environment.SetEnvironmentVariable("NO_COLOR", "1");
        try
        {
            Assert.True(ConsoleThemes.ColorsDisabled);
            Assert.Same(ConsoleTheme.None, ConsoleThemes.SelectTheme(ConsoleThemeMode.Dark));
            Assert.Null(ConsoleThemes.BuildHelpProviderStyle());
        }
        finally
        {
            Environment.SetEnvironmentVariable("NO_COLOR", null);
        }

        ConsoleThemes.SetTheme(["--nc"]);
        Assert.Null(ConsoleThemes.BuildHelpProviderStyle());
    }

    [Fact]
    public void SignedXmlSignsAndChecksWithSha256Description()
    {
        const string rsaSha256 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
        // Registering the description under this URI makes CryptoConfig.CreateFromName return it,
        // as asserted below.
        CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), rsaSha256);
        using var key = RSA.Create(2048);
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml("<order><item>signed content</item></order>");

        var signedXml = new SignedXml(doc) { SigningKey = key };
        signedXml.SignedInfo!.SignatureMethod = rsaSha256;
        // An empty URI references the whole document, and the enveloped transform leaves the
        // Signature element out of the digest, so appending it afterwards keeps the signature
        // valid.
        var reference = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        signedXml.AddReference(reference);
        signedXml.ComputeSignature();
        doc.DocumentElement!.AppendChild(doc.ImportNode(signedXml.GetXml(), true));

        Assert.True(Check(doc, key));
        doc.DocumentElement["item"]!.InnerText = "altered content";
        Assert.False(Check(doc, key));

        var description = Assert.IsType<RSAPKCS1SHA256SignatureDescription>(CryptoConfig.CreateFromName(rsaSha256));
        var hash = description.CreateDigest().ComputeHash("data"u8.ToArray());
        var signature = description.CreateFormatter(key).CreateSignature(hash);
        // PKCS#1 v1.5 signing is deterministic, so the formatter must give the same bytes as the
        // key's own SignHash.
        Assert.Equal(key.SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), signature);
        Assert.True(description.CreateDeformatter(key).VerifySignature(hash, signature));
    }

    /// <summary>
    /// Verifies a reparsed copy of the serialized XML, so only what was written out counts; the
    /// first Signature element in the XML-DSig namespace is used.
    /// </summary>
    private static bool Check(XmlDocument doc, RSA key)
    {
        var copy = new XmlDocument { PreserveWhitespace = true };
        copy.LoadXml(doc.OuterXml);
        var signedXml = new SignedXml(copy);
        signedXml.LoadXml((XmlElement)copy.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]!);
        return signedXml.CheckSignature(key);
    }
}
