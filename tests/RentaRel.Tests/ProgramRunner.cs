using System.Diagnostics;

namespace RentaRel.Tests;

/// <summary>Runs a built program of the solution as a process, as a user would.</summary>
public static class ProgramRunner
{
    public const string ConfigReader = "RentaRel.Signotaur.ConfigurationReader";
    public const string SslTool = "RentaRel.SSLCertificate.Tool";

    public static (int Code, string Out, string Err) Run(string program, IDictionary<string, string>? env, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        info.Environment.Remove("SIGNOTAUR_CERT_PWD");
        info.Environment.Remove("SIGNOTAUR_ADCS_PWD");
        foreach (var pair in env ?? new Dictionary<string, string>())
            info.Environment[pair.Key] = pair.Value;

        using var process = Process.Start(info)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(60_000))
        {
            process.Kill(true);
            throw new TimeoutException($"{program} did not exit");
        }
        return (process.ExitCode, stdout.Result, stderr.Result);
    }

    public static (int Code, string Out, string Err) Run(string program, params string[] args) => Run(program, null, args);
}
