/*
 * Parses the --configPath and --keys arguments, checks them, loads the JSON file with comments and
 * trailing commas tolerated, then resolves each pipe-separated dotted key against the document
 * root. Run does all of this and returns an exit code. Lookup walks object properties one segment
 * at a time and turns the final element into text, with SerializeStringArray handling arrays.
 * Diagnostics go to standard error, and the "key=value" lines are written to standard output in a
 * single write. Main turns anything that escapes Run into exit code 99.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace RentaRel.Signotaur.ConfigurationReader
{
  // Minimal freestanding CLI that reads dotted-path keys out of a JSON config
  // file and prints them as "<key>=<value>" lines.
  internal static class Program
  {
    /// <summary>
    /// Exit codes returned by Run; note that JSON parse and file read failures also return
    /// ExitInvalidArgs.
    /// </summary>
    private const int ExitSuccess = 0;
    private const int ExitNotFound = 1;
    private const int ExitInvalidArgs = 2;
    private const int ExitAccessDenied = 3;
    private const int ExitInvalidKey = 4;
    private const int ExitUnexpected = 99;

    private static int Main(string[] args)
    {
      try
      {
        return Run(args);
      }
      catch (Exception ex)
      {
        Console.Error.WriteLine($"Unexpected error: {ex.GetType().Name}: {ex.Message}");
        return ExitUnexpected;
      }
    }

    private static int Run(string[] args)
    {
      string? configPath = null;
      string? keysArg = null;

      // Each recognised flag consumes the following argument verbatim, even one starting with
      // "--", so "--keys --configPath" sets the keys to "--configPath". Whitespace-only arguments
      // are skipped.
      for (int i = 0; i < args.Length; i++)
      {
        var arg = args[i];
        if (string.IsNullOrWhiteSpace(arg))
          continue;

        // Help exits with success as soon as it is reached, but an unknown argument placed before
        // it has already returned 2.
        if (arg.Equals("--help", StringComparison.OrdinalIgnoreCase)
          || arg.Equals("-h", StringComparison.OrdinalIgnoreCase))
        {
          PrintUsage();
          return ExitSuccess;
        }

        var isConfigPath = arg.Equals("--configPath", StringComparison.OrdinalIgnoreCase);
        var isKeys = arg.Equals("--keys", StringComparison.OrdinalIgnoreCase);

        if (!isConfigPath && !isKeys)
        {
          Console.Error.WriteLine($"Unknown argument '{arg}'.");
          PrintUsage();
          return ExitInvalidArgs;
        }

        if (i + 1 >= args.Length)
        {
          Console.Error.WriteLine($"Argument '{arg}' requires a value.");
          return ExitInvalidArgs;
        }

        var value = args[++i];
        if (isConfigPath)
        {
          if (configPath != null)
          {
            Console.Error.WriteLine("--configPath was specified more than once.");
            return ExitInvalidArgs;
          }
          configPath = value;
        }
        else
        {
          if (keysArg != null)
          {
            Console.Error.WriteLine("--keys was specified more than once.");
            return ExitInvalidArgs;
          }
          keysArg = value;
        }
      }

      if (string.IsNullOrWhiteSpace(configPath))
      {
        Console.Error.WriteLine("--configPath is required.");
        PrintUsage();
        return ExitInvalidArgs;
      }

      if (string.IsNullOrWhiteSpace(keysArg))
      {
        Console.Error.WriteLine("--keys is required.");
        PrintUsage();
        return ExitInvalidArgs;
      }

      // Empty and blank pieces are dropped after trimming, so " a.b | |c " yields "a.b" and "c",
      // while "|" yields nothing and fails below.
      var keys = keysArg.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
      if (keys.Length == 0)
      {
        Console.Error.WriteLine("--keys must contain at least one non-empty key.");
        return ExitInvalidArgs;
      }

      foreach (var key in keys)
      {
        // Rejects keys such as ".a", "a." or "Site..Port", which guarantees Lookup never sees an
        // empty segment.
        if (key.StartsWith('.') || key.EndsWith('.') || key.Contains(".."))
        {
          Console.Error.WriteLine($"Invalid key '{key}' — empty path segments are not allowed.");
          return ExitInvalidKey;
        }
      }

      // The file can still fail to open after this check; the catch blocks below handle that.
      if (!File.Exists(configPath))
      {
        Console.Error.WriteLine($"Config file '{configPath}' does not exist.");
        return ExitNotFound;
      }

      JsonDocument document;
      try
      {
        // The stream is disposed when the try block ends, after Parse has consumed it.
        using var stream = File.OpenRead(configPath);
        document = JsonDocument.Parse(stream, new JsonDocumentOptions
        {
          AllowTrailingCommas = true,
          CommentHandling = JsonCommentHandling.Skip,
        });
      }
      catch (JsonException ex)
      {
        Console.Error.WriteLine($"Failed to parse '{configPath}': {ex.Message}");
        return ExitInvalidArgs;
      }
      catch (UnauthorizedAccessException ex)
      {
        Console.Error.WriteLine($"Access denied reading '{configPath}': {ex.Message}");
        return ExitAccessDenied;
      }
      catch (IOException ex)
      {
        Console.Error.WriteLine($"Failed to read '{configPath}': {ex.Message}");
        return ExitInvalidArgs;
      }
      catch (ArgumentException ex)
      {
        Console.Error.WriteLine($"Failed to parse '{configPath}': {ex.Message}");
        return ExitInvalidArgs;
      }

      var output = new StringBuilder();
      // Disposing the document releases its buffers, so no JsonElement may be used after this
      // block.
      using (document)
      {
        foreach (var key in keys)
        {
          output.Append(key);
          output.Append('=');
          // "key=" is already appended, so if the lookup throws, the line still appears with an
          // empty value and the exit code stays 0.
          try
          {
            output.Append(Lookup(document.RootElement, key));
          }
          catch (InvalidOperationException ex)
          {
            Console.Error.WriteLine($"Key '{key}' traversal aborted: {ex.Message}");
          }
          output.Append('\n');
        }
      }

      Console.Write(output.ToString());
      return ExitSuccess;
    }

    private static string Lookup(JsonElement root, string dottedKey)
    {
      var current = root;
      var offset = 0;

      // For "Site.Port" on {"Site":{"Port":8080}}, "Site" is found at dotIndex 4, offset moves to
      // 5, and "Port" has no dot, so the loop breaks. A missing property or non-object step
      // returns an empty string, the same output as a null value. Property matching is
      // case-sensitive.
      while (offset < dottedKey.Length)
      {
        var dotIndex = dottedKey.IndexOf('.', offset);
        var segment = dotIndex < 0
          ? dottedKey[offset..]
          : dottedKey[offset..dotIndex];

        if (current.ValueKind != JsonValueKind.Object)
          return string.Empty;

        if (!current.TryGetProperty(segment, out var next))
          return string.Empty;

        current = next;

        if (dotIndex < 0)
          break;

        offset = dotIndex + 1;
      }

      // Strings come back unescaped, numbers keep their source text (1.50 stays 1.50), and objects
      // yield an empty string.
      return current.ValueKind switch
      {
        JsonValueKind.String => current.GetString() ?? string.Empty,
        JsonValueKind.Number => current.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null => string.Empty,
        JsonValueKind.Array => SerializeStringArray(current),
        _ => string.Empty,
      };
    }

    /// <summary>
    /// Joins string items with commas and no escaping, so ["a","b"] becomes "a,b". One non-string
    /// item makes the whole result empty, as does an empty array.
    /// </summary>
    private static string SerializeStringArray(JsonElement array)
    {
      var sb = new StringBuilder();
      var first = true;
      foreach (var item in array.EnumerateArray())
      {
        if (item.ValueKind != JsonValueKind.String)
          return string.Empty;

        if (!first)
          sb.Append(',');
        sb.Append(item.GetString());
        first = false;
      }
      return sb.ToString();
    }

    /// <summary>
    /// Usage goes to standard output even when it follows an error message.
    /// </summary>
    private static void PrintUsage()
    {
      Console.WriteLine("Usage: RentaRel.Signotaur.ConfigurationReader.exe --configPath <file> --keys \"a.b|c.d|e\"");
      Console.WriteLine();
      Console.WriteLine("Reads dotted-path keys from a JSON config file and prints key=value lines.");
      Console.WriteLine("  --configPath  Path to the JSON config file.");
      Console.WriteLine("  --keys        Pipe-separated dotted paths (e.g. Site.Port|Site.ExternalHostName).");
    }
  }
}
