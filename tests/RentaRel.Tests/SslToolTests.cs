using static RentaRel.Tests.ProgramRunner;

namespace RentaRel.Tests;

public class SslToolTests
{
    [Fact]
    public void ValidateSubjectAcceptsDistinguishedName()
    {
        var (code, stdout, _) = Run(SslTool, "validateSubject", "--subjectName", "CN=web.example.com, O=Acme");

        Assert.Equal(0, code);
        Assert.Contains("Subject 'CN=web.example.com, O=Acme' is a valid distinguished name.", stdout);
    }
}
