/*
 * Launches the solution's built programs through the dotnet host and captures stdout and stderr. A
 * program either runs to completion within 60 seconds, or runs on after it has printed its first
 * line.
 */
using System.Diagnostics;

namespace RentaRel.Tests;

/// <summary>Runs a built program of the solution as a process, as a user would.</summary>
public static class ProgramRunner
{
    public const string ConfigReader = "RentaRel.Signotaur.ConfigurationReader";
    public const string SslTool = "RentaRel.SSLCertificate.Tool";
    public const string CertSrvStandIn = "CertSrv";

    public static (int Code, string Out, string Err) Run(string program, IDictionary<string, string>? env, params string[] args)
    {
        using var process = Process.Start(StartInfo(program, env, args))!;
        // Both streams are drained at once before waiting, so a child that fills one pipe cannot
        // block while the other is unread.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(60_000))
        {
            // Kills the whole process tree before throwing.
            process.Kill(true);
            throw new TimeoutException($"{program} did not exit");
        }
        return (process.ExitCode, stdout.Result, stderr.Result);
    }

    public static (int Code, string Out, string Err) Run(string program, params string[] args) => Run(program, null, args);

    /// <summary>Starts a program that keeps running, once it has printed its first line.</summary>
    public static Process Start(string program, params string[] args)
    {
        var process = Process.Start(StartInfo(program, null, args))!;
        // The first stdout line is the readiness signal, and null means the stream ended; the
        // caller owns the returned process and must stop and dispose it.
        var firstLine = process.StandardOutput.ReadLineAsync();
        if (!firstLine.Wait(60_000) || firstLine.Result is null)
        {
            process.Kill(true);
            throw new InvalidOperationException($"{program} did not start: {process.StandardError.ReadToEnd()}");
        }
        return process;
    }

    private static ProcessStartInfo StartInfo(string program, IDictionary<string, string>? env, string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // Programs run as dlls that sit next to the test assembly.
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        // The password variables are removed from the inherited environment, so a child sees them
        // only when a test passes them in env, which is applied afterwards.
        info.Environment.Remove("SIGNOTAUR_CERT_PWD");
        info.Environment.Remove("SIGNOTAUR_ADCS_PWD");
        foreach (var pair in env ?? new Dictionary<string, string>())
            info.Environment[pair.Key] = pair.Value;
        return info;
    }
}
