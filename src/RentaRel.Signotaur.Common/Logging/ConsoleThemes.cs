/*
 * Keeps one process-wide console color mode and turns it into styles for two libraries: Serilog
 * console themes and Spectre.Console help styles. SetTheme resolves the mode from command-line
 * arguments and optional config values, then stores it in the static _themeMode field. SelectTheme
 * and BuildHelpProviderStyle read that field, so call SetTheme first; until then the mode is
 * General. The NO_COLOR environment variable is checked again on every read, and it overrides
 * whatever mode is stored.
 */
using System.Collections.Generic;
using System.Linq;
using Serilog.Sinks.SystemConsole.Themes;
using Spectre.Console;
using Spectre.Console.Cli.Help;
using RentaRel.Signotaur.Common.Utils;

namespace RentaRel.Signotaur.Common.Logging
{
  public static class ConsoleThemes
  {
    /// <summary>
    /// InfoOutputTemplate leaves out the level name, and LevelOutputTemplate adds "{Level}:" after
    /// the time; in both, :lj writes strings without quotes and structured values as JSON.
    /// </summary>
    public const string InfoOutputTemplate = "{Timestamp:HH:mm:ss} {Message:lj}{NewLine}{Exception}";
    public const string LevelOutputTemplate = "{Timestamp:HH:mm:ss} {Level}: {Message:lj}{NewLine}{Exception}";

    /// <summary>
    /// Starts as General, and each SetTheme call overwrites it; it is not reset anywhere else.
    /// </summary>
    private static ConsoleThemeMode _themeMode = ConsoleThemeMode.General;

    public static ConsoleThemeMode ThemeMode => _themeMode;

    /// <summary>
    /// True when colors should be suppressed either by explicit mode (none) or the
    /// conventional NO_COLOR environment variable. Both are honored uniformly.
    /// </summary>
    public static bool ColorsDisabled => _themeMode == ConsoleThemeMode.None || NoColorRequested();

    /// <summary>
    /// Same as passing no config theme and no config noColor, so only args decide; with no relevant
    /// arguments the mode becomes General.
    /// </summary>
    public static void SetTheme(string[] args)
    {
      SetTheme(null, null, args);
    }

    /// <summary>
    /// Resolves the theme with explicit precedence: CLI flag (--no-color / --no-colour / --nc
    /// or --theme) beats the config theme / config noColor setting, which beats the built-in
    /// default (general).
    /// </summary>
    public static void SetTheme(string configTheme, bool? configNoColor, string[] args)
    {
      // flag wins over config
      bool noFlag = args.Any(a => a.Equals("--no-color", System.StringComparison.OrdinalIgnoreCase)
                               || a.Equals("--no-colour", System.StringComparison.OrdinalIgnoreCase)
                               || a.Equals("--nc", System.StringComparison.OrdinalIgnoreCase));
      // Any of the three spellings, in any case, forces None and returns early, so neither --theme
      // nor the config values are looked at.
      if (noFlag)
      {
        _themeMode = ConsoleThemeMode.None;
        return;
      }

      // Matching quote characters are stripped from both ends and then whitespace is trimmed, so a
      // value of "'Light'" becomes Light; a null result stays null through the ?. chain.
      string themeArg = ArgumentUtils.GetArgValue(args, "--theme")?.Trim('"', '\'')?.Trim();

      // config value used when the flag isn't supplied
      if (string.IsNullOrWhiteSpace(themeArg) && configNoColor == true)
      {
        // config explicitly disabling colors behaves like --no-color on the config path
        _themeMode = ConsoleThemeMode.None;
        return;
      }
      // The config theme fills in only for a missing or blank --theme value, so the flag takes
      // precedence over the config theme.
      if (string.IsNullOrWhiteSpace(themeArg))
      {
        themeArg = configTheme?.Trim();
      }

      // Matching ignores case because of ToLowerInvariant, so "DARK" gives Dark; null, empty or
      // unknown names such as "solarized" all fall back to General.
      _themeMode = themeArg?.ToLowerInvariant() switch
      {
        "dark" => ConsoleThemeMode.Dark,
        "light" => ConsoleThemeMode.Light,
        "none" => ConsoleThemeMode.None,   // no color at all
        "general" => ConsoleThemeMode.General,
        _ => ConsoleThemeMode.General
      };
    }

    /// <summary>
    /// Default palette with mid-tone colors; each of the three palettes is built once, when the
    /// type initializes, and gives a color to every Serilog style from Text through LevelFatal.
    /// </summary>
    private static readonly SystemConsoleTheme _generalTheme = new SystemConsoleTheme(new Dictionary<ConsoleThemeStyle, SystemConsoleThemeStyle>
    {
      [ConsoleThemeStyle.Text] = new() { Foreground = System.ConsoleColor.Gray },
      [ConsoleThemeStyle.SecondaryText] = new() { Foreground = System.ConsoleColor.DarkGray },
      [ConsoleThemeStyle.TertiaryText] = new() { Foreground = System.ConsoleColor.DarkGray },
      [ConsoleThemeStyle.Invalid] = new() { Foreground = System.ConsoleColor.Yellow },
      [ConsoleThemeStyle.Null] = new() { Foreground = System.ConsoleColor.DarkBlue },
      [ConsoleThemeStyle.Name] = new() { Foreground = System.ConsoleColor.Gray },
      [ConsoleThemeStyle.String] = new() { Foreground = System.ConsoleColor.Green },
      [ConsoleThemeStyle.Number] = new() { Foreground = System.ConsoleColor.Magenta },
      [ConsoleThemeStyle.Boolean] = new() { Foreground = System.ConsoleColor.Cyan },
      [ConsoleThemeStyle.Scalar] = new() { Foreground = System.ConsoleColor.Green },
      [ConsoleThemeStyle.LevelVerbose] = new() { Foreground = System.ConsoleColor.DarkGray },
      [ConsoleThemeStyle.LevelDebug] = new() { Foreground = System.ConsoleColor.DarkGray },
      [ConsoleThemeStyle.LevelInformation] = new() { Foreground = System.ConsoleColor.Gray },
      [ConsoleThemeStyle.LevelWarning] = new() { Foreground = System.ConsoleColor.Yellow },
      [ConsoleThemeStyle.LevelError] = new() { Foreground = System.ConsoleColor.Red },
      [ConsoleThemeStyle.LevelFatal] = new() { Foreground = System.ConsoleColor.White, Background = System.ConsoleColor.DarkRed },
    });

    /// <summary>
    /// Dark palette: brighter foregrounds (White text and information) for dark backgrounds, and
    /// Fatal on a Red background.
    /// </summary>
    private static readonly SystemConsoleTheme _darkTheme = new SystemConsoleTheme(new Dictionary<ConsoleThemeStyle, SystemConsoleThemeStyle>
    {
      [ConsoleThemeStyle.Text] = new() { Foreground = System.ConsoleColor.White },
      [ConsoleThemeStyle.SecondaryText] = new() { Foreground = System.ConsoleColor.Gray },
      [ConsoleThemeStyle.TertiaryText] = new() { Foreground = System.ConsoleColor.DarkGray },
      [ConsoleThemeStyle.Invalid] = new() { Foreground = System.ConsoleColor.Yellow },
      [ConsoleThemeStyle.Null] = new() { Foreground = System.ConsoleColor.DarkBlue },
      [ConsoleThemeStyle.Name] = new() { Foreground = System.ConsoleColor.Gray },
      [ConsoleThemeStyle.String] = new() { Foreground = System.ConsoleColor.DarkGreen },
      [ConsoleThemeStyle.Number] = new() { Foreground = System.ConsoleColor.Magenta },
      [ConsoleThemeStyle.Boolean] = new() { Foreground = System.ConsoleColor.Blue },
      [ConsoleThemeStyle.Scalar] = new() { Foreground = System.ConsoleColor.DarkGreen },
      [ConsoleThemeStyle.LevelVerbose] = new() { Foreground = System.ConsoleColor.Gray },
      [ConsoleThemeStyle.LevelDebug] = new() { Foreground = System.ConsoleColor.DarkGray },
      [ConsoleThemeStyle.LevelInformation] = new() { Foreground = System.ConsoleColor.White },
      [ConsoleThemeStyle.LevelWarning] = new() { Foreground = System.ConsoleColor.Yellow },
      [ConsoleThemeStyle.LevelError] = new() { Foreground = System.ConsoleColor.DarkRed },
      [ConsoleThemeStyle.LevelFatal] = new() { Foreground = System.ConsoleColor.White, Background = System.ConsoleColor.Red },
    });

    /// <summary>
    /// Light palette: dark foregrounds such as Black, DarkBlue and DarkMagenta so text stays
    /// readable on light backgrounds.
    /// </summary>
    private static readonly SystemConsoleTheme _lightTheme = new SystemConsoleTheme(new Dictionary<ConsoleThemeStyle, SystemConsoleThemeStyle>
    {
      [ConsoleThemeStyle.Text] = new() { Foreground = System.ConsoleColor.Black },
      [ConsoleThemeStyle.SecondaryText] = new() { Foreground = System.ConsoleColor.DarkGray },
      [ConsoleThemeStyle.TertiaryText] = new() { Foreground = System.ConsoleColor.DarkGray },
      [ConsoleThemeStyle.Invalid] = new() { Foreground = System.ConsoleColor.DarkRed },
      [ConsoleThemeStyle.Null] = new() { Foreground = System.ConsoleColor.DarkMagenta },
      [ConsoleThemeStyle.Name] = new() { Foreground = System.ConsoleColor.DarkBlue },
      [ConsoleThemeStyle.String] = new() { Foreground = System.ConsoleColor.DarkGreen },
      [ConsoleThemeStyle.Number] = new() { Foreground = System.ConsoleColor.DarkMagenta },
      [ConsoleThemeStyle.Boolean] = new() { Foreground = System.ConsoleColor.DarkCyan },
      [ConsoleThemeStyle.Scalar] = new() { Foreground = System.ConsoleColor.DarkGreen },
      [ConsoleThemeStyle.LevelVerbose] = new() { Foreground = System.ConsoleColor.DarkGray },
      [ConsoleThemeStyle.LevelDebug] = new() { Foreground = System.ConsoleColor.DarkGray },
      [ConsoleThemeStyle.LevelInformation] = new() { Foreground = System.ConsoleColor.Black },
      [ConsoleThemeStyle.LevelWarning] = new() { Foreground = System.ConsoleColor.DarkYellow },
      [ConsoleThemeStyle.LevelError] = new() { Foreground = System.ConsoleColor.DarkRed },
      [ConsoleThemeStyle.LevelFatal] = new() { Foreground = System.ConsoleColor.White, Background = System.ConsoleColor.DarkRed },
    });

    /// <summary>
    /// Serilog's built-in theme that writes plain text with no color codes.
    /// </summary>
    private static readonly ConsoleTheme _noTheme = ConsoleTheme.None;

    /// <summary>
    /// Any non-empty value counts, even "0" or "false"; an unset or empty variable does not. The
    /// variable is read on every call, so a change made at runtime takes effect.
    /// </summary>
    public static bool NoColorRequested()
    {
      // Conventional NO_COLOR environment variable (no-color.org).
      return !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("NO_COLOR"));
    }

    /// <summary>
    /// Selects the effective Serilog console theme. Honors NO_COLOR and the none mode
    /// (plain, colorless output) uniformly.
    /// </summary>
    public static ConsoleTheme SelectTheme()
    {
      // Uses the mode most recently stored by SetTheme, or General if SetTheme was never called.
      return SelectTheme(_themeMode);
    }

    public static ConsoleTheme SelectTheme(ConsoleThemeMode mode)
    {
      // Checked before the mode, so NO_COLOR wins even when the caller passes Dark or Light
      // explicitly.
      if (NoColorRequested())
        return _noTheme;

      // General and any other value not listed here fall through to the general palette.
      return mode switch
      {
        ConsoleThemeMode.None => _noTheme,
        ConsoleThemeMode.Light => _lightTheme,
        ConsoleThemeMode.Dark => _darkTheme,
        _ => _generalTheme
      };
    }

    /// <summary>
    /// Builds a Spectre help provider style that matches the active theme.
    /// Returns null when colors are disabled by mode or NO_COLOR.
    /// </summary>
    public static HelpProviderStyle? BuildHelpProviderStyle()
    {
      // Uses the same two conditions, mode None and NO_COLOR, that make SelectTheme return the
      // plain theme, so help output and log output agree on colors.
      if (ColorsDisabled)
        return null;

      (Color headers, Color commands, Color accent) = _themeMode switch
      {
        ConsoleThemeMode.Dark => (Color.Yellow, Color.Aqua, Color.Lime),
        ConsoleThemeMode.Light => (Color.Purple, Color.Blue, Color.DarkGreen),
        _ => (Color.Yellow, Color.Teal, Color.Green)   // general: readable on white and black
      };

      // Five styles cover every help section: header color, command color for commands, options
      // and optional values, accent color for default values, italic accent for required items,
      // and bold command color for the current command; in Dark mode, for example, required items
      // appear in italic Lime.
      var headerStyle = new Style(foreground: headers);
      var commandStyle = new Style(foreground: commands);
      var valueStyle = new Style(foreground: accent);
      var requiredStyle = new Style(foreground: accent, decoration: Decoration.Italic);
      var emphasisStyle = new Style(foreground: commands, decoration: Decoration.Bold);

      // Required arguments and options share the italic accent in every section, and optional ones
      // share the plain command style, so all sections mark required input the same way.
      return new HelpProviderStyle
      {
        Description = new DescriptionStyle
        {
          Header = headerStyle
        },
        Usage = new UsageStyle
        {
          Header = headerStyle,
          CurrentCommand = emphasisStyle,
          Command = commandStyle,
          Options = commandStyle,
          RequiredArgument = requiredStyle,
          OptionalArgument = commandStyle
        },
        Commands = new CommandStyle
        {
          Header = headerStyle,
          ChildCommand = commandStyle,
          RequiredArgument = requiredStyle
        },
        Options = new OptionStyle
        {
          Header = headerStyle,
          DefaultValueHeader = requiredStyle,
          DefaultValue = valueStyle,
          RequiredOption = requiredStyle,
          RequiredOptionValue = commandStyle,
          OptionalOptionValue = commandStyle
        },
        Arguments = new ArgumentStyle
        {
          Header = headerStyle,
          RequiredArgument = requiredStyle,
          OptionalArgument = commandStyle
        },
        Examples = new ExampleStyle
        {
          Header = headerStyle,
          Arguments = commandStyle
        }
      };
    }
  }
}
