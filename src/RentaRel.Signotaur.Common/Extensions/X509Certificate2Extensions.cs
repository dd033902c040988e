using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using Serilog;

using RentaRel.Signotaur.Common.Asn1;
using RentaRel.Signotaur.Common.Enums;

namespace RentaRel.Signotaur.Common.Extensions;

public static class X509Certificate2Extensions
{
  /// <summary>
  /// Document signing accepts e-mail protection as well; AcceptedPurposesFor returns this same
  /// array for a DocumentSigning request.
  /// </summary>
  private static readonly CertificatePurposes[] _documentSigningPurposes = [CertificatePurposes.DocumentSigning, CertificatePurposes.EmailProtection];
  /// <summary>
  /// The spread copies the document purposes, so this array holds CodeSigning, DocumentSigning and
  /// EmailProtection.
  /// </summary>
  private static readonly CertificatePurposes[] _signingPurposes = [CertificatePurposes.CodeSigning, .. _documentSigningPurposes];

  /// <summary>
  /// The purposes a usable certificate must be registered as in order to sign for
  /// <paramref name="requestedPurpose"/>.
  /// </summary>
  /// <remarks>
  /// <para>
  /// <see cref="CertificatePurposes.DocumentSigning"/> covers e-mail protection as well.
  /// </para>
  /// <para>
  /// All other purposes are <b>symmetric</b>: a code-signing request is satisfied only by a code-signing
  /// certificate, never by any certificate that merely <i>can</i> sign.
  /// </para>
  /// </remarks>
  private static CertificatePurposes[] AcceptedPurposesFor(CertificatePurposes requestedPurpose) =>
    requestedPurpose == CertificatePurposes.DocumentSigning
      ? _documentSigningPurposes
      : [requestedPurpose];

  /// <summary>
  /// Gets an alias for the certificate by combining the friendly name, simple name, and expiration date.
  /// </summary>
  /// <param name="certificate">The certificate object.</param>
  /// <returns>The alias for the certificate.</returns>
  public static string GetAlias(this X509Certificate2 certificate)
  {
    // A friendly name wins; an empty or whitespace one falls back to the subject simple name, then
    // the issuer simple name.
    var simpleName = certificate.FriendlyName;

    if (String.IsNullOrWhiteSpace(simpleName))
    {
      simpleName = certificate.GetNameInfo(X509NameType.SimpleName, false);
    }

    if (String.IsNullOrWhiteSpace(simpleName))
    {
      simpleName = certificate.GetNameInfo(X509NameType.SimpleName, true);
    }

    // The expiry date is appended so that two certificates with the same name still get different
    // aliases, e.g. "Build Key (2027-03-31)".
    simpleName = $"{simpleName} ({certificate.NotAfter:yyyy-MM-dd})";

    return simpleName;
  }

  /// <summary>
  /// Determines whether the certificate is intended for code signing.
  /// </summary>
  /// <param name="certificate">The certificate to check.</param>
  /// <param name="enhancedKeyUsages">A list of enhanced key usages.</param>
  /// <param name="logger">An optional logger for logging warnings.</param>
  /// <returns>True if the certificate is intended for code signing, otherwise false.</returns>
  public static bool IsIntendedForCodeSigning(this X509Certificate2 certificate, out List<string> enhancedKeyUsages, ILogger? logger = null) =>
    certificate.IsIntendedForPurposes(out enhancedKeyUsages, logger, CertificatePurposes.CodeSigning);

  /// <summary>
  /// Determines whether the certificate is intended for code signing.
  /// </summary>
  /// <param name="certificate">The certificate to check.</param>
  /// <param name="logger">An optional logger for logging warnings.</param>
  /// <returns>True if the certificate is intended for code signing, otherwise false.</returns>
  public static bool IsIntendedForCodeSigning(this X509Certificate2 certificate, ILogger? logger = null) =>
    certificate.IsIntendedForCodeSigning(out _, logger);

  /// <summary>
  /// Determines whether the certificate is intended for document signing.
  /// </summary>
  /// <param name="certificate">The certificate to check.</param>
  /// <param name="enhancedKeyUsages">A list of enhanced key usages.</param>
  /// <param name="logger">An optional logger for logging warnings.</param>
  /// <returns>True if the certificate is intended for document signing, otherwise false.</returns>
  public static bool IsIntendedForDocumentSigning(this X509Certificate2 certificate, out List<string> enhancedKeyUsages, ILogger? logger = null) =>
    certificate.IsIntendedForPurposes(out enhancedKeyUsages, logger, _documentSigningPurposes);

  /// <summary>
  /// Determines whether the certificate is intended for document signing.
  /// </summary>
  /// <param name="certificate">The certificate to check.</param>
  /// <param name="logger">An optional logger for logging warnings.</param>
  /// <returns>True if the certificate is intended for document signing, otherwise false.</returns>
  public static bool IsIntendedForDocumentSigning(this X509Certificate2 certificate, ILogger? logger = null) =>
    certificate.IsIntendedForDocumentSigning(out _, logger);

  /// <summary>
  /// Determines whether the certificate is intended for any registered signing use (code signing or document signing).
  /// </summary>
  /// <param name="certificate">The certificate to check.</param>
  /// <param name="enhancedKeyUsages">A list of enhanced key usages.</param>
  /// <param name="logger">An optional logger for logging warnings.</param>
  /// <returns>True if the certificate is intended for some registered signing use, otherwise false.</returns>
  public static bool IsIntendedForSigning(this X509Certificate2 certificate, out List<string> enhancedKeyUsages, ILogger? logger = null) =>
    certificate.IsIntendedForPurposes(out enhancedKeyUsages, logger, _signingPurposes);

  /// <summary>
  /// Determines whether the certificate is intended for any registered signing use (code signing or document signing).
  /// </summary>
  /// <param name="certificate">The certificate to check.</param>
  /// <param name="logger">An optional logger for logging warnings.</param>
  /// <returns>True if the certificate is intended for some registered signing use, otherwise false.</returns>
  public static bool IsIntendedForSigning(this X509Certificate2 certificate, ILogger? logger = null) =>
    certificate.IsIntendedForSigning(out _, logger);

  /// <summary>
  /// The signing purposes this certificate is intended for, as a <see cref="CertificatePurposes"/> set —
  /// <see cref="CertificatePurposes.None"/> when it is marked for neither. This is the authoritative value
  /// to store when a certificate is registered.
  /// </summary>
  public static CertificatePurposes GetRegisteredSigningPurposes(this X509Certificate2 certificate)
  {
    // Each purpose is tested on its own, so a certificate marked for both stores CodeSigning |
    // DocumentSigning.
    var purposes = CertificatePurposes.None;
    if (certificate.IsIntendedForCodeSigning()) purposes |= CertificatePurposes.CodeSigning;
    if (certificate.IsIntendedForDocumentSigning()) purposes |= CertificatePurposes.DocumentSigning;
    return purposes;
  }

  /// <summary>
  /// True when the certificate's registered signing purposes cover <paramref name="requestedPurpose"/> —
  /// i.e. it may sign with that purpose. This is what certificate selection uses.
  /// </summary>
  public static bool CoversSigningPurpose(this X509Certificate2 certificate, CertificatePurposes requestedPurpose, ILogger? logger = null) =>
    certificate.CoversSigningPurpose(requestedPurpose, out _, logger);

  /// <summary>
  /// As <see cref="CoversSigningPurpose(X509Certificate2, CertificatePurposes, ILogger?)"/>, also returning
  /// the enhanced key usages listed. If the certificate's extensions cannot be read, it is treated as
  /// not covering the purpose.
  /// </summary>
  public static bool CoversSigningPurpose(this X509Certificate2 certificate, CertificatePurposes requestedPurpose, out List<string> enhancedKeyUsages, ILogger? logger = null)
  {
    // The list is assigned before the try, so callers get an empty list rather than a partial one
    // when reading fails before the EKU loop starts.
    enhancedKeyUsages = new();
    try
    {
      X509EnhancedKeyUsageExtension? enhancedKeyUsageExtension = null;
      // Only the first EKU extension counts here, unlike IsIntendedForPurposes, which gathers
      // usages from every EKU extension.
      foreach (var extension in certificate.Extensions)
      {
        if (extension is X509EnhancedKeyUsageExtension enhancedKeyUsage)
        {
          enhancedKeyUsageExtension = enhancedKeyUsage;
          break;
        }
      }

      if (enhancedKeyUsageExtension is null)
      {
        // No EKU extension: per RFC 5280 the key may be used for any purpose, so the general-purpose
        // signing profiles qualify. The nonRepudiation-only profile qualifies for document signing only.
        return requestedPurpose == CertificatePurposes.DocumentSigning || !certificate.IsNonRepudiationOnlyProfile();
      }

      // A code-signing request accepts only CodeSigning, so a document-signing EKU never satisfies
      // it.
      var acceptedPurposes = AcceptedPurposesFor(requestedPurpose);
      var covered = false;
      // The loop runs to the end without returning early, so enhancedKeyUsages always holds every
      // listed usage, not just those before the match.
      foreach (var usage in enhancedKeyUsageExtension.EnhancedKeyUsages)
      {
        if (!String.IsNullOrWhiteSpace(usage.Value))
        {
          enhancedKeyUsages.Add(usage.Value!);
        }

        // anyExtendedKeyUsage satisfies every requested purpose.
        var purpose = CertificateHelper.MapOidToPurpose(usage.Value);
        if (purpose == CertificatePurposes.AnyPurpose || Array.IndexOf(acceptedPurposes, purpose) >= 0)
        {
          covered = true;
        }
      }

      return covered;
    }
    catch (CryptographicException ex)
    {
      // An unreadable certificate is never selected, so a failed read cannot lead to signing with
      // an unsuitable key.
      logger?.Warning(ex, "Could not read the extensions of {Subject}; treating it as not covering {Purpose}.", certificate.Subject, requestedPurpose);
      return false;
    }
  }

  /// <summary>
  /// True when the certificate's private key may <b>produce</b> a signature — <c>digitalSignature</c> or
  /// <c>nonRepudiation</c> keyUsage, or no Key Usage extension, which by RFC 5280 §4.2.1.3 permits every
  /// use. A key restricted to key agreement, encryption or certificate signing returns false.
  /// </summary>
  public static bool PermitsSigning(this X509Certificate2 certificate, ILogger? logger = null)
  {
    try
    {
      foreach (var extension in certificate.Extensions)
      {
        // The first Key Usage extension found decides the result.
        if (extension is X509KeyUsageExtension keyUsage)
        {
          var usages = keyUsage.KeyUsages;
          return usages.HasFlag(X509KeyUsageFlags.DigitalSignature) ||
                 usages.HasFlag(X509KeyUsageFlags.NonRepudiation);
        }
      }
      return true;   // No Key Usage extension: RFC 5280 §4.2.1.3 permits every use, including signing.
    }
    catch (CryptographicException ex)
    {
      logger?.Warning(ex, "Could not read the Key Usage extension of {Subject}; treating its key as not permitted to sign.", certificate.Subject);
      return false;
    }
  }

  /// <summary>True for the RFC 3739 non-repudiation profile: a Key Usage extension with
  /// <c>nonRepudiation</c> but without <c>digitalSignature</c>, and no Extended Key Usage extension.</summary>
  public static bool IsNonRepudiationOnlyProfile(this X509Certificate2 certificate, ILogger? logger = null)
  {
    try
    {
      X509KeyUsageExtension? keyUsageExtension = null;
      // This scan does not stop at Key Usage, because any EKU extension, wherever it appears in
      // the list, rules out this profile.
      foreach (var extension in certificate.Extensions)
      {
        if (extension is X509EnhancedKeyUsageExtension)
        {
          return false;
        }

        if (extension is X509KeyUsageExtension keyUsage)
        {
          keyUsageExtension = keyUsage;
        }
      }

      // With no Key Usage extension every use is permitted, so the key is not limited to
      // non-repudiation.
      if (keyUsageExtension is null)
      {
        return false;
      }

      var usages = keyUsageExtension.KeyUsages;
      return usages.HasFlag(X509KeyUsageFlags.NonRepudiation) && !usages.HasFlag(X509KeyUsageFlags.DigitalSignature);
    }
    catch (CryptographicException ex)
    {
      logger?.Warning(ex, "Could not read the extensions of {Subject}; assuming it is not the nonRepudiation-only profile.", certificate.Subject);
      return false;
    }
  }

  /// <summary>
  /// True when the certificate's Enhanced Key Usage extension (when present) names one of the
  /// <paramref name="allowedPurposes"/> or any purpose.
  /// </summary>
  /// <remarks>
  /// Without an Enhanced Key Usage extension the Key Usage extension decides: <c>digitalSignature</c>
  /// qualifies for every purpose, <c>nonRepudiation</c> for document signing only. A certificate with
  /// neither extension, or whose extensions cannot be read, is not treated as marked for signing.
  /// </remarks>
  private static bool IsIntendedForPurposes(this X509Certificate2 certificate, out List<string> enhancedKeyUsages, ILogger? logger, params CertificatePurposes[] allowedPurposes)
  {
    // On an exception the out list keeps whatever usages were gathered before the failure.
    enhancedKeyUsages = new();

    try
    {
      X509EnhancedKeyUsageExtension? enhancedKeyUsageExtension = null;
      X509KeyUsageExtension? keyUsageExtension = null;

      foreach (var extension in certificate.Extensions)
      {
        if (extension is X509EnhancedKeyUsageExtension enhancedKeyUsage)
        {
          // ??= keeps the first EKU extension for the purpose check, while the loop below still
          // collects usages from every EKU extension.
          enhancedKeyUsageExtension ??= enhancedKeyUsage;

          foreach (var usage in enhancedKeyUsage.EnhancedKeyUsages)
          {
            if (!String.IsNullOrWhiteSpace(usage.Value))
            {
              enhancedKeyUsages.Add(usage.Value!);
            }
          }

          // The continue skips the Key Usage test, which cannot match an EKU extension anyway.
          continue;
        }

        if (extension is X509KeyUsageExtension keyUsage)
        {
          keyUsageExtension = keyUsage;
        }
      }

      // When an EKU extension is present it alone decides, and Key Usage is never consulted.
      if (enhancedKeyUsageExtension is not null)
      {
        foreach (var usage in enhancedKeyUsageExtension.EnhancedKeyUsages)
        {
          var purpose = CertificateHelper.MapOidToPurpose(usage.Value);
          if (purpose == CertificatePurposes.AnyPurpose || Array.IndexOf(allowedPurposes, purpose) >= 0)
          {
            return true;
          }
        }

        return false;
      }

      // Unlike CoversSigningPurpose, a certificate with neither extension is not treated as marked
      // for signing.
      if (keyUsageExtension is null)
      {
        return false;
      }

      // digitalSignature qualifies for every one of allowedPurposes.
      if (keyUsageExtension.KeyUsages.HasFlag(X509KeyUsageFlags.DigitalSignature))
      {
        return true;
      }

      if (keyUsageExtension.KeyUsages.HasFlag(X509KeyUsageFlags.NonRepudiation))
      {
        // RFC 3739: a non-repudiation key usage with no extended key usage is the qualified
        // signing profile, so it is accepted for document signing. Code signing is unchanged.
        return allowedPurposes.Contains(CertificatePurposes.DocumentSigning);
      }

      return false;
    }
    catch (CryptographicException ex)
    {
      logger?.Warning(ex, "Could not read the extensions of {Subject}; treating it as not marked for signing.", certificate.Subject);
      return false;
    }
  }

  /// <summary>
  /// Determines whether the certificate is intended for time-stamping (RFC 3161 id-kp-timeStamping),
  /// or for the special <c>anyExtendedKeyUsage</c>.
  /// </summary>
  public static bool IsIntendedForTimeStamping(this X509Certificate2 certificate)
  {
    foreach (var extension in certificate.Extensions)
    {
      if (extension is X509EnhancedKeyUsageExtension enhancedKeyUsage)
      {
        foreach (var usage in enhancedKeyUsage.EnhancedKeyUsages)
        {
          // Only the OID values are compared, so a time-stamping certificate without an EKU
          // extension returns false.
          if (usage.Value == "1.3.6.1.5.5.7.3.8" || usage.Value == "2.5.29.37.0")
          {
            return true;
          }
        }
      }
    }
    return false;
  }

  /// <summary>
  /// Determines whether the certificate is intended for OCSP response signing (RFC 6960 id-kp-OCSPSigning),
  /// or for the special <c>anyExtendedKeyUsage</c>.
  /// </summary>
  public static bool IsIntendedForOcspSigning(this X509Certificate2 certificate)
  {
    foreach (var extension in certificate.Extensions)
    {
      if (extension is X509EnhancedKeyUsageExtension enhancedKeyUsage)
      {
        foreach (var usage in enhancedKeyUsage.EnhancedKeyUsages)
        {
          // As with time-stamping, only EKU OIDs count, and a certificate with no EKU extension
          // returns false.
          if (usage.Value == "1.3.6.1.5.5.7.3.9" || usage.Value == "2.5.29.37.0")
          {
            return true;
          }
        }
      }
    }
    return false;
  }

  /// <summary>
  /// Determines whether the private key of the certificate is of a supported type, which is RSA, DSA or ECDSA.
  /// </summary>
  /// <param name="certificate">The X509Certificate2 object representing the certificate.</param>
  /// <returns>A Result object with the value of the actual certificate. If the certificate is not supported or an error occurs, the Error property of the Result object will contain the error message.</returns>
  public static Result<bool> IsSupportedPrivateKeyType(this X509Certificate2 certificate)
  {
    // Having no private key is a normal false result, not an error.
    if (!certificate.HasPrivateKey)
      return Result<bool>.Success(false);

    var result = certificate.GetPrivateKeyType();
    if (!result.IsSuccess)
      return Result<bool>.Error(result.ErrorMessage!);

    // ECDiffieHellman is listed separately only for clarity; it is rejected just like Unknown.
    var value = result.Value switch
    {
      CertificateKeyType.RSA => true,
      CertificateKeyType.DSA => true,
      CertificateKeyType.ECDSA => true,
      CertificateKeyType.ECDiffieHellman => false,
      _ => false
    };

    return Result<bool>.Success(value);
  }

  /// <summary>
  /// A certificate with a private key whose new registration is accepted (RSA or ECDSA).
  /// DSA, ECDH and unsupported keys are not.
  /// </summary>
  public static Result<bool> IsAcceptableKeyTypeForNewRegistration(this X509Certificate2 certificate)
  {
    if (!certificate.HasPrivateKey)
      return Result<bool>.Success(false);

    var result = certificate.GetPrivateKeyType();
    if (!result.IsSuccess)
      return Result<bool>.Error(result.ErrorMessage!);

    // DSA keys are still reported as supported by IsSupportedPrivateKeyType, but they are refused
    // for new registrations.
    var acceptable = result.Value == CertificateKeyType.RSA
                     || result.Value == CertificateKeyType.ECDSA;
    return Result<bool>.Success(acceptable);
  }

  /// <summary>
  /// Determines whether the private key of the certificate is of a supported type, which is RSA, DSA or ECDSA, and returns the key type.
  /// </summary>
  /// <param name="certificate">The X509Certificate2 object representing the certificate.</param>
  /// <returns>A Result object with the tuple (bool isSupported, CertificateKeyType keyType). If the certificate is not supported or an error occurs, the Error property of the Result object will contain the error message.</returns>
  public static Result<(bool, CertificateKeyType)> GetSupportedPrivateKeyType(this X509Certificate2 certificate)
  {
    // Without a private key the type is reported as None, which differs from Unknown, the value
    // for an unrecognised algorithm.
    if (!certificate.HasPrivateKey)
      return Result<(bool, CertificateKeyType)>.Success((false, CertificateKeyType.None));

    var result = certificate.GetPrivateKeyType();
    if (!result.IsSuccess)
      return Result<(bool, CertificateKeyType)>.Error(result.ErrorMessage!);

    var value = result.Value switch
    {
      CertificateKeyType.RSA => true,
      CertificateKeyType.DSA => true,
      CertificateKeyType.ECDSA => true,
      CertificateKeyType.ECDiffieHellman => false,
      _ => false
    };

    return Result<(bool, CertificateKeyType)>.Success((value, result.Value));
  }

  /// <summary>
  /// Gets the private key type of the certificate.
  /// </summary>
  /// <param name="certificate">The X509Certificate2 object representing the certificate.</param>
  /// <returns>A Result object with the private key type of the certificate. If an error occurs, the Error property of the Result object will contain the error message.</returns>
  public static Result<CertificateKeyType> GetPrivateKeyType(this X509Certificate2 certificate)
  {
    try
    {
      // GetKeyAlgorithm reads the public-key algorithm OID, so the private key's type is inferred
      // from it.
      var keyAlgorithm = certificate.GetKeyAlgorithm();

      var keyAlg = keyAlgorithm switch
      {
        "1.2.840.113549.1.1.1" => CertificateKeyType.RSA, // RSA
        "1.2.840.10040.4.1" => CertificateKeyType.DSA,    // DSA
        "1.2.840.10045.2.1" => CertificateKeyType.ECDSA,  // ECDSA
        "1.3.132.1.12" => CertificateKeyType.ECDiffieHellman,  // ECDH
        _ => CertificateKeyType.Unknown
      };

      return Result<CertificateKeyType>.Success(keyAlg);
    }
    catch (Exception ex)
    {
      // Any exception becomes an error result, so callers of the Is/Get helpers above receive it
      // as Result.Error.
      return Result<CertificateKeyType>.Error("Error while determining certificate private key type: " + ex.Message);
    }
  }

  /// <summary>
  /// The type and size in bits of the certificate's public key, tried as RSA, ECDSA, DSA and ECDH in turn.
  /// When none applies the type is <c>Unknown</c> with size 0.
  /// </summary>
  public static (CertificateKeyType KeyType, int KeySize) GetCertificateKeyInfo(this X509Certificate2 certificate)
  {
    // The getters are tried in order and the first non-null one decides; each key that is created
    // is disposed when the method returns.
    using var rsa = certificate.GetRSAPublicKey();
    if (rsa is not null) return (CertificateKeyType.RSA, rsa.KeySize);
    using var ecdsa = certificate.GetECDsaPublicKey();
    if (ecdsa is not null) return (CertificateKeyType.ECDSA, ecdsa.KeySize);
    using var dsa = certificate.GetDSAPublicKey();
    if (dsa is not null) return (CertificateKeyType.DSA, dsa.KeySize);
    using var ecdh = certificate.GetECDiffieHellmanPublicKey();
    if (ecdh is not null) return (CertificateKeyType.ECDiffieHellman, ecdh.KeySize);
    return (CertificateKeyType.Unknown, 0);
  }

  /// <summary>
  /// Gets detailed information about the certificate's encryption capabilities.
  /// </summary>
  public static string GetCertificateEncryptionInfo(this X509Certificate2 certificate)
  {
    var sb = new StringBuilder();

    // Get signature algorithm
    sb.AppendLine($"Signature Algorithm: {certificate.SignatureAlgorithm.FriendlyName}");
    sb.AppendLine($"Signature Algorithm OID: {certificate.SignatureAlgorithm.Value}");

    var publicKey = certificate.PublicKey;
    sb.AppendLine($"Public Key Algorithm: {publicKey.Oid.FriendlyName}");
    sb.AppendLine($"Public Key Algorithm OID: {publicKey.Oid.Value}");

    // Check RSA
    using (var rsa = certificate.GetRSAPublicKey())
    {
      if (rsa is not null)
      {
        sb.AppendLine("Key Type: RSA");
        sb.AppendLine($"Key Size: {rsa.KeySize} bits");
        // Each branch returns early, so the report describes a single key type, in the same order
        // as GetCertificateKeyInfo.
        return sb.ToString();
      }
    }

    // Check ECDsa (regardless of key usage)
    using (var ecdsa = certificate.GetECDsaPublicKey())
    {
      if (ecdsa is not null)
      {
        sb.AppendLine("Key Type: ECDSA (Elliptic Curve)");
        sb.AppendLine($"Key Size: {ecdsa.KeySize} bits");
        return sb.ToString();
      }
    }

    // Check DSA
    using (var dsa = certificate.GetDSAPublicKey())
    {
      if (dsa is not null)
      {
        sb.AppendLine("Key Type: DSA");
        sb.AppendLine($"Key Size: {dsa.KeySize} bits");
        return sb.ToString();
      }
    }

    // Check ECDH
    using (var ecdh = certificate.GetECDiffieHellmanPublicKey())
    {
      if (ecdh is not null)
      {
        sb.AppendLine("Key Type: ECDH (Elliptic Curve Diffie-Hellman)");
        sb.AppendLine($"Key Size: {ecdh.KeySize} bits");
        return sb.ToString();
      }
    }

    sb.AppendLine("Key Type: Unknown or unsupported");
    return sb.ToString();
  }
}
