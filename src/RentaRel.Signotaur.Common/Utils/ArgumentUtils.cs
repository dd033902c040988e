using System;
using System.Linq;
using System.Text;

namespace RentaRel.Signotaur.Common.Utils;

public static class ArgumentUtils
{
    /// <summary>
    /// Quotes in the way the Windows command-line parser expects: backslashes are literal except
    /// when they come right before a quote.
    /// </summary>
    public static string EscapeArgument(string arg)
    {
        // An empty argument must still appear as an argument, so it becomes "".
        if (string.IsNullOrEmpty(arg))
            return "\"\"";

        // Check if escaping is needed
        if (!arg.Any(c => char.IsWhiteSpace(c) || c == '"'))
            return arg;

        var sb = new StringBuilder("\"");
        int backslashCount = 0;

        foreach (var c in arg)
        {
            if (c == '\\')
            {
                backslashCount++;
            }
            else if (c == '"')
            {
                // Each pending backslash is doubled and one more escapes the quote. For example,
                // a\" becomes a\\\".
                sb.Append(new string('\\', (backslashCount * 2) + 1));
                sb.Append('"');
                backslashCount = 0;
            }
            else
            {
                if (backslashCount > 0)
                {
                    sb.Append(new string('\\', backslashCount));
                    backslashCount = 0;
                }
                sb.Append(c);
            }
        }

        if (backslashCount > 0)
        {
            // Trailing backslashes are doubled so that the closing quote added next is not
            // escaped.
            sb.Append(new string('\\', backslashCount * 2));
        }

        sb.Append('"');
        return sb.ToString();
    }

    /// <summary>
    /// Retrieves the value for a specified command-line argument.
    /// </summary>
    /// <param name="args">An array of command-line arguments.</param>
    /// <param name="argName"> The name of the argument to search for (e.g., "--client-id" or "-c").</param>
    /// <returns>The value of the specified argument if found; otherwise, <c>null</c>.</returns>
    /// <remarks>
    /// Supports the following formats:
    /// <list type="bullet">
    ///   <item><description>--arg value</description></item>
    ///   <item><description>--arg=value</description></item>
    ///   <item><description>/arg:value</description></item>
    /// </list>
    /// Returns null if:
    /// <list type="bullet">
    ///   <item><description>Argument not found</description></item>
    ///   <item><description>Last argument is the requested argument</description></item>
    ///   <item><description>Value is empty or whitespace</description></item>
    /// </list>
    /// </remarks>
    public static string? GetArgValue(string[] args, string argName)
    {
        string? value = null;
        
        // Check for --argName=value or -argName=value
        var equalsPrefix = $"{argName}=";
        var colonPrefix = $"{argName}:";

        for (int i = 0; i < args.Length; i++)
        {
            var arg = args[i];

            // Check for --argName value or -argName value
            if (arg.Equals(argName, StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 < args.Length)
                {
                    var nextArg = args[i + 1];
                    // A next token starting with '-' counts as another option and is not taken as
                    // the value. Negative numbers are skipped for the same reason.
                    if (!nextArg.StartsWith('-'))
                    {
                        value = nextArg;
                    }
                }
                continue;
            }

            // Check for --argName=value or -argName=value
            if (arg.StartsWith(equalsPrefix, StringComparison.OrdinalIgnoreCase))
            {
                value = arg.Substring(equalsPrefix.Length); 
                continue;
            }

            // Check for /argName:value
            if (arg.StartsWith(colonPrefix, StringComparison.OrdinalIgnoreCase))
            {
                value = arg.Substring(colonPrefix.Length);
                continue;
            }
        }

        // An empty or whitespace value is reported as null, the same as a missing argument.
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value;
        }
        

        return null;
    }

}
