/*
 * Parses the tool's command-line words into an action and option values, checks that the options
 * the action needs are present, and prints usage text. Parse must run before Validate, and
 * SetDefaults after both; Program calls them in that order. Parse and Validate return false after
 * printing their own messages. The two passwords come from environment variables, not from the
 * command line.
 */
using System.Buffers;
using System.Security.Cryptography.X509Certificates;

namespace RentaRel.SSLCertificate.Tool;

public class CommandLineArguments
{
  private readonly string[] _args;

  public CommandLineArguments(string[] args)
  {
    _args = args;
  }

  public string SubjectName { get; set; } = string.Empty;

  public string PfxFilePath { get; set; } = string.Empty;

  public string PfxPassword { get; set; } = string.Empty;

  public string Thumbprint { get; set; } = string.Empty;

  public string Store { get; set; } = string.Empty;

  public string ActionString { get; set; } = string.Empty;

  public CertificateAction Action { get; set; }

  public StoreLocation StoreLocation { get; set; } = StoreLocation.LocalMachine;

  public string FriendlyName { get; set; } = string.Empty;

  public bool UseIntegratedAuth { get; set; } = false;

  public string AdcsTransport { get; set; } = string.Empty;

  public string AdcsEndpoint { get; set; } = string.Empty;

  public string AdcsCaConfig { get; set; } = string.Empty;

  public string AdcsTemplate { get; set; } = string.Empty;

  public bool AdcsAllowUntrustedCertificates { get; set; } = false;

  public string Username { get; set; } = string.Empty;

  public string AdcsPassword { get; set; } = string.Empty;

  public string Sans { get; set; } = string.Empty;

  /// <summary>
  /// The set of characters allowed in a subject name, supplied by the shared SearchValueChecks
  /// helper.
  /// </summary>
  private readonly SearchValues<char> _searchValues = SearchValueChecks.GetCanonicalNameSearchValues();

  /// <summary>
  /// True when any character falls outside the allowed set; an empty string has no such character
  /// and returns false.
  /// </summary>
  public bool ContainsInvalidSearchCharacters(string value)
  {
    return value.AsSpan().IndexOfAnyExcept(_searchValues) > -1;
  }

  /// <summary>
  /// Checks only the options the chosen action needs and writes each problem to standard error.
  /// Usage is printed once at the end if any check failed.
  /// </summary>
  public bool Validate()
  {
    var valid = true;
    switch (Action)
    {
      case CertificateAction.NotSet:
        Console.Error.WriteLine("An action must be specified!");
        valid = false;
        break;

      case CertificateAction.Verify:
        // A PFX path takes priority: when it is set, subject and thumbprint only produce a notice
        // and are not checked.
        if (string.IsNullOrWhiteSpace(PfxFilePath))
        {
          if (string.IsNullOrWhiteSpace(SubjectName) && string.IsNullOrWhiteSpace(Thumbprint))
          {
            Console.Error.WriteLine("The certificate PFX file path, subject name or thumbprint is required!");
            valid = false;
          }
          // The character check runs even when a thumbprint is also given, so a bad subject fails
          // validation either way.
          if (!string.IsNullOrWhiteSpace(SubjectName) && ContainsInvalidSearchCharacters(SubjectName))
          {
            Console.Error.WriteLine("The certificate subject name contains invalid characters. The following characters are invalid: +\";,"); // https://learn.microsoft.com/en-us/dotnet/framework/data/adonet/connection-string-syntax - or space at the beginning or end
            valid = false;
          }
        }
        else
        {
          if (!string.IsNullOrWhiteSpace(SubjectName))
          {
            Console.Error.WriteLine("The PFX file path was supplied so the subject will be ignored!");
            valid = true;
          }

          if (!string.IsNullOrWhiteSpace(Thumbprint))
          {
            Console.Error.WriteLine("The PFX file path was supplied so the thumbprint will be ignored!");
            valid = true;
          }

          if (!string.IsNullOrWhiteSpace(PfxFilePath))
          {
            // Existence is checked here, before Program tries to open the file.
            if (!File.Exists(PfxFilePath))
            {
              Console.Error.WriteLine($"The certificate PFX file '{PfxFilePath}' does not exist!");
              valid = false;
            }
          }
        }
        break;

      case CertificateAction.GetFriendlyName:
        if (string.IsNullOrWhiteSpace(Thumbprint))
        {
          Console.Error.WriteLine("The certificate thumbprint is required!");
          valid = false;
        }
        break;

      case CertificateAction.TrySelfSigned:
        if (string.IsNullOrWhiteSpace(SubjectName))
        {
          Console.Error.WriteLine("The certificate subject name is required!");
          valid = false;
        }
        // Also runs when the subject is empty; that case is already reported above, and the
        // character check passes it.
        if (ContainsInvalidSearchCharacters(SubjectName))
        {
          Console.Error.WriteLine("The certificate subject name contains invalid characters. The following characters are invalid: +\";,"); // https://learn.microsoft.com/en-us/dotnet/framework/data/adonet/connection-string-syntax - or space at the beginning or end
          valid = false;
        }
        break;

      case CertificateAction.ValidateSubject:
        if (string.IsNullOrWhiteSpace(SubjectName))
        {
          Console.Error.WriteLine("The certificate subject name is required!");
          valid = false;
        }
        break;

      case CertificateAction.ValidateAdcs:
        // These repeat checks in AdcsConnectionProbe, so a bad transport or a missing template is
        // caught before any probe starts.
        if (string.IsNullOrWhiteSpace(AdcsTransport))
        {
          Console.Error.WriteLine("The ADCS transport (--transport DCOM|CertSrv) is required!");
          valid = false;
        }
        else if (!AdcsTransport.Equals("DCOM", StringComparison.OrdinalIgnoreCase) &&
                 !AdcsTransport.Equals("CertSrv", StringComparison.OrdinalIgnoreCase))
        {
          Console.Error.WriteLine($"Unknown ADCS transport '{AdcsTransport}'. Expected DCOM or CertSrv.");
          valid = false;
        }
        if (string.IsNullOrWhiteSpace(AdcsTemplate))
        {
          Console.Error.WriteLine("The ADCS template (--template) is required!");
          valid = false;
        }
        break;

      case CertificateAction.ValidateWebSans:
        if (string.IsNullOrWhiteSpace(Sans))
        {
          Console.Error.WriteLine("The SAN list (--sans) is required!");
          valid = false;
        }
        break;
    }
    
    if (valid)
      return true;
    
    PrintUsage();
    return false;
  }

  /// <summary>
  /// Fills only the store name; StoreLocation already defaults to LocalMachine at its declaration.
  /// </summary>
  public void SetDefaults()
  {
    if (string.IsNullOrWhiteSpace(Store))
      Store = "My";
  }

  /// <summary>
  /// Walks the words once. A word without a leading hyphen is the action, useIntegratedAuth is a
  /// flag, and every other option takes the following word as its value.
  /// </summary>
  public bool Parse()
  {
    try
    {
      // An empty argument list prints usage and fails, and Program then returns InvalidArguments.
      if (_args.Length < 1)
      {
        Console.Error.WriteLine("Invalid number of arguments!");
        Console.WriteLine();
        PrintUsage();
        return false;
      }

      int index = 0;
      while (index < _args.Length)
      {
        var arg = _args[index++];
        // Blank words are skipped where an action or option is expected, but a blank word right
        // after an option is still taken as its value.
        if (string.IsNullOrWhiteSpace(arg))
          continue;

        if (!arg.StartsWith('-'))
        {
          // A later bare word overwrites an earlier one, so the last action given wins. An unknown
          // word prints an error and leaves Action unchanged, and Validate then rejects it if no
          // action was set.
          ActionString = arg;
          if (Enum.TryParse(arg, true, out CertificateAction action))
          {
            Action = action;
          }
          else
          {
            Console.Error.WriteLine($"Arg: '{arg}' is not a valid action. Valid actions are {string.Join(", ", Enum.GetNames(typeof(CertificateAction)))}.");
          }
          continue;
        }

        // One or two leading hyphens are stripped, so '-t' and '--t' are the same option, while
        // '---t' leaves '-t' and matches nothing.
        var hyphenCount = arg.StartsWith("--") ? 2 : 1;
        var argName = arg.Substring(hyphenCount);
        // Help stops parsing and returns false, so the process exits with InvalidArguments after
        // printing usage.
        if (argName.Equals("help", StringComparison.OrdinalIgnoreCase) || argName.Equals("h", StringComparison.OrdinalIgnoreCase))
        {
          PrintUsage();
          return false;
        }
        
        if (argName.Equals("useIntegratedAuth", StringComparison.OrdinalIgnoreCase))
        {
          UseIntegratedAuth = true;
          continue;
        }

        // An option with no following word is dropped, and parsing ends with success.
        if (index >= _args.Length)
          break;
        
        // The value is consumed before the name is checked, so an unknown option swallows the next
        // word too.
        var value = _args[index++];

        // The checks below are independent ifs rather than else-ifs; no alias is shared between
        // groups, so each name sets at most one field.
        if (argName.Equals("subjectName", StringComparison.OrdinalIgnoreCase) || argName.Equals("name", StringComparison.OrdinalIgnoreCase) || argName.Equals("n", StringComparison.OrdinalIgnoreCase))
        {
          SubjectName = value;
        }

        if (argName.Equals("thumbprint", StringComparison.OrdinalIgnoreCase) || argName.Equals("t", StringComparison.OrdinalIgnoreCase))
        {
          Thumbprint = value;
        }

        if (argName.Equals("storeName", StringComparison.OrdinalIgnoreCase) || argName.Equals("s", StringComparison.OrdinalIgnoreCase))
        {
          Store = value;
        }

        if (argName.Equals("friendlyName", StringComparison.OrdinalIgnoreCase) || argName.Equals("f", StringComparison.OrdinalIgnoreCase) || argName.Equals("fn", StringComparison.OrdinalIgnoreCase))
        {
          FriendlyName = value;
        }

        if (argName.Equals("storeLocation", StringComparison.OrdinalIgnoreCase) || argName.Equals("l", StringComparison.OrdinalIgnoreCase))
        {
          // An unrecognised location leaves the current value; e.g. '-l currentuser' sets
          // CurrentUser because case is ignored.
          if (Enum.TryParse(value, true, out StoreLocation storeLocation))
          {
            StoreLocation = storeLocation;
            continue;
          }
        }

        if (argName.Equals("pfxPath", StringComparison.OrdinalIgnoreCase) || argName.Equals("p", StringComparison.OrdinalIgnoreCase))
        {
          PfxFilePath = value;
        }

        if (argName.Equals("transport", StringComparison.OrdinalIgnoreCase))
        {
          AdcsTransport = value;
        }

        if (argName.Equals("endpoint", StringComparison.OrdinalIgnoreCase))
        {
          AdcsEndpoint = value;
        }

        if (argName.Equals("caConfig", StringComparison.OrdinalIgnoreCase))
        {
          AdcsCaConfig = value;
        }

        if (argName.Equals("template", StringComparison.OrdinalIgnoreCase))
        {
          AdcsTemplate = value;
        }

        if (argName.Equals("username", StringComparison.OrdinalIgnoreCase) || argName.Equals("user", StringComparison.OrdinalIgnoreCase))
        {
          Username = value;
        }

        if (argName.Equals("sans", StringComparison.OrdinalIgnoreCase))
        {
          Sans = value;
        }

        if (argName.Equals("adcsAllowUntrustedCertificates", StringComparison.OrdinalIgnoreCase) || argName.Equals("allowUntrusted", StringComparison.OrdinalIgnoreCase))
        {
          // The value must be 'true' or 'false' in any case; anything else, e.g. '--allowUntrusted
          // yes', leaves the flag as it was.
          if (bool.TryParse(value, out var flag))
          {
            AdcsAllowUntrustedCertificates = flag;
          }
        }

        // Both passwords are read each time an option with a value is parsed, so with only an
        // action and flags they stay empty.
        PfxPassword = Environment.GetEnvironmentVariable("SIGNOTAUR_CERT_PWD") ?? string.Empty;
        AdcsPassword = Environment.GetEnvironmentVariable("SIGNOTAUR_ADCS_PWD") ?? string.Empty;
      }
    }
    catch (Exception ex)
    {
      Console.Error.WriteLine("An exception occurred: " + ex.Message + "!");
      Console.WriteLine();
      PrintUsage();
      return false;
    }

    return true;
  }

  public static void PrintUsage()
  {
    // Uses the running application's domain name in the examples, with a fixed fallback when that
    // name is blank.
    var executableName = AppDomain.CurrentDomain.FriendlyName;
    if (string.IsNullOrWhiteSpace(executableName))
      executableName = "RentaRel.SSLCertificate.Tool.exe";
    
    Console.WriteLine($"Usage 1: {executableName} verify [arguments]");
    Console.WriteLine();
    Console.WriteLine("Validate a certificate for use with an ASP.Net web application");
    Console.WriteLine();
    Console.WriteLine("Arguments:");
    Console.WriteLine("  [--pfxPath|-p]:\t\t\t\tThe path to the PFX file. Either the pfxPath, subjectName or the thumbprint must be specified.");
    Console.WriteLine("  [--subjectName|--name|-n]:\tThe subject name of the certificate. Either the pfxPath, subjectName or the thumbprint must be specified.");
    Console.WriteLine("  [--thumbprint|-t]:\t\t\tThe thumbprint of the certificate. Either the pfxPath, subjectName or the thumbprint must be specified.");
    Console.WriteLine("  [--storeName|-s]:\t\t\t\tThe name of the store where the certificate is. Defaults to My.");
    Console.WriteLine("  [--storeLocation|-l]:\t\t\tThe location of the store where the certificate is - either LocalMachine or CurrentUser. Defaults to LocalMachine.");
    Console.WriteLine("  [--help|-h]:\t\t\t\t\tPrints this help message.");
    Console.WriteLine("Example:");
    Console.WriteLine(
      $"  {executableName} verify --subjectName \"SignotaurWeb\" --thumbprint \"811ac713406989767bb5f568b6d584f83f1fef777e4a9655320d030e34e696bc\" --storeName My ");
    Console.WriteLine();
    Console.WriteLine($"Usage 2: {executableName} getFriendlyName [arguments]");
    Console.WriteLine();
    Console.WriteLine("Get the friendly name of a certificate with a specified thumbprint");
    Console.WriteLine();
    Console.WriteLine("Arguments:");
    Console.WriteLine("  --thumbprint|-t:\t\t\t\tThe thumbprint of the certificate. Required");
    Console.WriteLine("  [--storeName|-s]:\t\t\t\tThe name of the store where the certificate is. Defaults to My.");
    Console.WriteLine("  [--storeLocation|-l]:\t\t\tThe location of the store where the certificate is - either LocalMachine or CurrentUser. Defaults to LocalMachine.");
    Console.WriteLine("  [--help|-h]:\t\t\t\t\tPrints this help message.");
    Console.WriteLine("Example:");
    Console.WriteLine(
      $"  {executableName} getFriendlyName --thumbprint \"811ac713406989867bb5f567b6d584f83f1fef777e4a9655320d030e34e696bc\" --storeName My ");
    Console.WriteLine();
    Console.WriteLine($"Usage 3: {executableName} generateSelfSignedCertificate [arguments]");
    Console.WriteLine();
    Console.WriteLine("Generate a self-signed certificate with a specified subject. The certificate will be stored in the My (Personal) store in the LocalMachine location.");
    Console.WriteLine();
    Console.WriteLine("Arguments:");
    Console.WriteLine("  --subjectName|--name|-n:\tThe subject name for the generated certificate. Required.");
    Console.WriteLine("  [--friendlyName|-f|-fn]:\tA friendly name for the generated certificate. Defaults to subject name.");
    Console.WriteLine("  [--help|-h]:\t\t\t\t\tPrints this help message.");
    Console.WriteLine("Example:");
    Console.WriteLine(
      $"  {executableName} generateSelfSignedCertificate --subjectName \"Signotaur.Server\" --friendlyName \"Signotaur Server Website Certificate\" ");
  }
}
