/*
 * Looks up certificates in Windows certificate stores, checks them for HTTPS server use, and
 * checks that a PFX file opens with a given password. Each public method returns an exit code
 * paired with a message that Program prints, and on success the message carries the result data.
 * Store lookups go through TryOpenStore, which also accepts Windows display names such as
 * 'Personal'. Each lookup closes the store it opened in a finally block.
 */
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RentaRel.SSLCertificate.Tool;

internal class CertificateManager
{
  /// <summary>
  /// Used when the caller passes a blank store name; Program also fills a blank store with 'My'
  /// through SetDefaults.
  /// </summary>
  private const string _defaultStoreName = "My";

  public (ExitCodes exitCode, string message) GetCertificateFriendlyName(string thumbprint, string storeName, StoreLocation storeLocation)
  {
    if (string.IsNullOrWhiteSpace(thumbprint))
    {
      return (ExitCodes.InvalidArguments, "No thumbprint was provided");
    }

    if (string.IsNullOrWhiteSpace(storeName))
    {
      storeName = _defaultStoreName;
    }

    (ExitCodes exitCode, string message) openResult = TryOpenStore(storeName, storeLocation, out X509Store? x509Store);
    if (openResult.exitCode != ExitCodes.Success)
      return openResult;

    // On success TryOpenStore returns the name actually opened, so messages show the mapped name,
    // e.g. 'My' when 'Personal' was given.
    storeName = openResult.message;

    if (x509Store == null)
    {
      return (ExitCodes.UnknownError, $"An error occurred while attempting to open the store with name '{storeName}'");
    }

    try
    {
      // The final false means matches are not filtered by chain validity, so expired or untrusted
      // certificates are found too.
      var certificates = x509Store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
      if (certificates == null || certificates.Count == 0)
      {
        return (ExitCodes.NotFound, $"No certificate was found in store '{storeName}' with the thumbprint '{thumbprint}'");
      }

      if (certificates.Count > 1)
      {
        return (ExitCodes.MultipleResults, $"Multiple matching certificates were found with thumbprint '{thumbprint}' in store '{storeName}'");
      }

      var cert = certificates[0];
      // The friendly name may be empty; it is still returned with Success.
      return (ExitCodes.Success, cert.FriendlyName);
    }
    finally
    {
      x509Store.Close();
    }
  }

  /// <summary>
  /// Finds certificates by thumbprint, or by subject when no thumbprint is given. On success it
  /// returns 'thumbprint|store|friendlyName' for the single match that has a private key, allows
  /// server authentication and has a friendly name.
  /// </summary>
  public (ExitCodes exitCode, string message) VerifyCertificate(string thumbprint, string subjectName, string storeName, StoreLocation storeLocation)
  {
    if (string.IsNullOrWhiteSpace(thumbprint) && string.IsNullOrWhiteSpace(subjectName))
    {
      return (ExitCodes.InvalidArguments, "Neither thumbprint or subjectName were provided");
    }

    if (string.IsNullOrWhiteSpace(storeName))
    {
      storeName = _defaultStoreName;
    }

    (ExitCodes exitCode, string message) openResult = TryOpenStore(storeName, storeLocation, out X509Store? x509Store);
    if (openResult.exitCode != ExitCodes.Success)
      return openResult;
    
    storeName = openResult.message;
    
    if (x509Store == null)
    {
      return (ExitCodes.UnknownError, $"An error occurred while attempting to open the store with name '{storeName}'");
    }

    try
    {
      
      X509Certificate2Collection? certificates;
      
      if (string.IsNullOrWhiteSpace(thumbprint))
      {
        // The subject search compares the whole distinguished name, so 'web' finds only
        // certificates whose subject is exactly 'CN=web', not 'CN=web, O=Org'.
        var distinguishedName = $"CN={subjectName}";
        certificates = x509Store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, distinguishedName, false);
        if (certificates == null || certificates.Count == 0)
        {
          return (ExitCodes.NotFound, $"No certificate was found in store '{storeName}' with the subject '{subjectName}'");
        }
      }
      else
      {
        
        certificates = x509Store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
        if (certificates == null || certificates.Count == 0)
        {
          return (ExitCodes.NotFound, $"No certificate was found in store '{storeName}' with the thumbprint '{thumbprint}'");
        }

        // When both are given, at least one thumbprint match must have a subject equal, ignoring
        // case, to the name or to 'CN=' plus the name. The loop below still checks every
        // thumbprint match.
        if (!string.IsNullOrWhiteSpace(subjectName) && !certificates.Where(c => c.Subject.Equals(subjectName, StringComparison.InvariantCultureIgnoreCase) || c.Subject.Equals($"CN={subjectName}", StringComparison.InvariantCultureIgnoreCase)).Any())
        {
          return (ExitCodes.NotFound, $"The certificate which was found in store '{storeName}' with the thumbprint '{thumbprint}' does not match the subject '{subjectName}'");
        }
      }

      var queryText = GetQueryText(thumbprint, subjectName);
      var failureReasons = new List<string>();
      var friendlyName = string.Empty;
      // Each candidate either adds a failure reason and moves on, returns MultipleResults because
      // an earlier one already passed, or passes and clears the reasons.
      foreach (var certificate in certificates)
      {
        if (!certificate.HasPrivateKey)
        {
          failureReasons.Add($"Matching certificate {certificate.FriendlyName} found with {queryText} in store '{storeName}' does not have a private key");
          continue;
        }

        var validExtensionFound = false;
        var anyEkuFound = false;
        foreach (var extension in certificate.Extensions)
        {
          // Only the enhanced key usage extension is inspected; all other extensions are skipped.
          if (extension.Oid?.Value != "2.5.29.37") // https://learn.microsoft.com/en-us/troubleshoot/windows-server/windows-security/enhanced-key-usage-certificate-template
            continue;
          anyEkuFound = true;
          
          if (extension is X509EnhancedKeyUsageExtension enhancedKeyUsageExtension)
          {
            foreach (var oid in enhancedKeyUsageExtension.EnhancedKeyUsages)
            {
              // An EKU extension that lists server authentication is enough, even if it lists
              // other usages too.
              if (oid.Value == "1.3.6.1.5.5.7.3.1") // MS - server authentication eku
              {
                validExtensionFound = true;
              }
            }
          }
        }
        
        if (!anyEkuFound) 
        {
          // allow certificates that have no EKU extension (assume they are set to any purpose)
          validExtensionFound = true;
        }

        
        if (!validExtensionFound)
        {
          failureReasons.Add($"Matching certificate {certificate.FriendlyName} found with {queryText} in store '{storeName}' is not SSL compatible");
          continue;
        }
        // A second candidate reaching this point means two usable matches, and that is rejected
        // rather than one being picked.
        if (!string.IsNullOrEmpty(friendlyName))
        {
          return (ExitCodes.MultipleResults, $"Multiple matching certificates were found with {queryText} in store '{storeName}'");
        }

        // Stored before the blank check, so a blank friendly name is recorded as this candidate's
        // failure reason.
        friendlyName = certificate.FriendlyName;
        if (string.IsNullOrWhiteSpace(friendlyName))
        {
          failureReasons.Add($"Matching certificate found with {queryText} in store '{storeName}' has no friendly name");
          continue;
        }

        // Reports the real thumbprint of the passing certificate, which matters when the search
        // was by subject.
        thumbprint = certificate.Thumbprint;
        failureReasons.Clear();
      }

      // A friendly name left here means one certificate passed every check, so failures of later
      // candidates do not count either.
      if (failureReasons.Count == 0 || !string.IsNullOrWhiteSpace(friendlyName))
      {
        // Example: with two matches where the first lacks a private key and the second passes, the
        // first's reason was cleared by the second and this returns Success.
        return (ExitCodes.Success, $"{thumbprint}|{storeName}|{friendlyName}");
      }

      // Reasons from every rejected candidate are joined with ', ' into one NotFound message.
      var errorMessage = string.Join(", ", failureReasons);
      return (ExitCodes.NotFound, errorMessage);
    }
    finally
    {
      x509Store.Close();
    }
  }

  /// <summary>
  /// Builds the search description used in messages, e.g. "thumbprint 'AB12' and subject 'web'", or
  /// just one part when the other is blank.
  /// </summary>
  private static string GetQueryText(string thumbprint, string subjectName)
  {
    var queryText = string.Empty;
    if (!string.IsNullOrWhiteSpace(thumbprint))
    {
      queryText += $"thumbprint '{thumbprint}'";
    }

    if (!string.IsNullOrWhiteSpace(subjectName))
    {
      if (!string.IsNullOrEmpty(queryText))
      {
        queryText += " and ";
      }

      queryText += $"subject '{subjectName}'";
    }

    return queryText;
  }

  /// <summary>
  /// Maps Windows display names of stores, compared ignoring case, to the names X509Store opens. It
  /// is consulted only after opening by the given name fails.
  /// </summary>
  private readonly Dictionary<string, string> _storeSimpleNameDictionary =
    new(StringComparer.OrdinalIgnoreCase)
    {
      { "other people", "AddressBook" },
      { "trusted root certification authorities", "AuthRoot" },
      { "intermediate certification authorities", "CertificateAuthority" },
      { "untrusted certificates", "Disallowed" },
      { "personal", "My" },
      { "trusted people", "TrustedPeople" },
      { "trusted publishers", "TrustedPublisher" },
      { "enterprise trust", "Trust" },
      { "certificate enrolment requests", "Request" },
      { "smart card trusted roots", "SmartCardRoot" },
      { "active directory user object", "UserDS" }
    };
  
  /// <summary>
  /// Opens the store read-only with OpenExistingOnly, so a store that does not exist raises an
  /// error instead of being created. Any failure is retried once with the mapped name, and Success
  /// carries the name that opened.
  /// </summary>
  private (ExitCodes exitCode, string message) TryOpenStore(string storeNameText, StoreLocation storeLocation, out X509Store? x509Store)
  {
    x509Store = null;

    var storeName = storeNameText;
    try
    {
      x509Store = new X509Store(storeNameText, storeLocation);
      x509Store.Open(OpenFlags.OpenExistingOnly);
    }
    catch (Exception e)
    {
      // Names with no mapping report the first error: AccessDenied for a SecurityException,
      // otherwise InvalidArguments.
      if (!_storeSimpleNameDictionary.TryGetValue(storeNameText, out var mappedStoreName) ) // support windows human names for stores
      {
        if (e is SecurityException)
        {
          return (ExitCodes.AccessDenied, $"A security error occurred while attempting to open store with name '{storeNameText}' and location '{storeLocation}': {e.Message}");
        }

        return (ExitCodes.InvalidArguments, $"Invalid store name '{storeNameText}' or invalid location '{storeLocation}'");
      }

      try
      {
        storeName = mappedStoreName;
        x509Store = new X509Store(mappedStoreName, storeLocation);
        x509Store.Open(OpenFlags.OpenExistingOnly);
      }
      catch (Exception e2)
      {
        if (e2 is SecurityException)
        {
          return (ExitCodes.AccessDenied, $"A security error occurred while attempting to open store with name '{mappedStoreName}' (mapped from '{storeNameText}') and location '{storeLocation}': {e2.Message}");
        }
        return (ExitCodes.InvalidArguments, $"Invalid store name '{mappedStoreName}' (mapped from '{storeNameText}') or invalid location '{storeLocation}'");
      }
    }

    return (ExitCodes.Success, storeName);
  }

  /// <summary>
  /// Loads the PFX only to test the password and keeps nothing; the result is the mapping of load
  /// errors to exit codes.
  /// </summary>
  public (ExitCodes exitCode, string message) VerifyPfxPrivateKeyPassword(string pfxPath, string? password)
  {
    // A blank password is passed as null, so a PFX without a password loads when the environment
    // variable is unset or blank.
    if (string.IsNullOrWhiteSpace(password))
    {
      password = null;
    }

    if (string.IsNullOrWhiteSpace(pfxPath))
    {
      return (ExitCodes.InvalidArguments, "No pfx path was provided");
    }

    try
    {
      X509CertificateLoader.LoadPkcs12FromFile(pfxPath, password, X509KeyStorageFlags.DefaultKeySet);
    }
    catch (CryptographicException ex)
    {
      // Invalid password is a magic number!
      // https://github.com/dotnet/runtime/blob/2f9f1c84532e935b68befc83b62d28caa0d17c8d/src/native/libs/System.Security.Cryptography.Native/opensslshim.h#L57
      // https://learn.microsoft.com/en-us/dotnet/api/system.security.cryptography.openssl.opensslnative.pkcs12_parse?view=net-10.0
      if ((ex.HResult & 0xFFFF) == 86) // ignore facility/severity bits, so we just have a 16 bit number
      {
        // Reached when the low 16 bits of HResult equal 86, whatever the facility and severity
        // bits; any other cryptographic error is reported as AccessDenied.
        return (ExitCodes.InvalidPassword, "Invalid pfx password");
      }

      return (ExitCodes.AccessDenied, $"Access denied while attempting to read the pfx file: {ex.Message}");
    }
    catch (Exception ex)
    {
      // Any other exception type becomes UnknownError with its message.
      return (ExitCodes.UnknownError, $"An error occurred while attempting to access the pfx file: {ex.Message}");
    }

    return (ExitCodes.Success, string.Empty);
  }
}
