using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Runtime.InteropServices;
using RentaRel.Signotaur.Common.Enums;
using RentaRel.Signotaur.Common.Utils;
using HashAlgorithm = RentaRel.Signotaur.Common.Enums.HashAlgorithm;

namespace RentaRel.Signotaur.Common;

/// <summary>
/// Maps between the service's own hash and purpose enums and the framework's crypto types, and
/// checks that a certificate is usable for signing or TLS.
/// </summary>
public static class CertificateHelper
{
    public static HashAlgorithmName MapHashAlgorithm(HashAlgorithm hashAlgorithm)
    {
        return hashAlgorithm switch
        {
            HashAlgorithm.SHA1 => HashAlgorithmName.SHA1,
            HashAlgorithm.SHA256 => HashAlgorithmName.SHA256,
            HashAlgorithm.SHA384 => HashAlgorithmName.SHA384,
            HashAlgorithm.SHA512 => HashAlgorithmName.SHA512,
            _ => throw new ArgumentException("Unsupported hash algorithm", nameof(hashAlgorithm))
        };
    }

    /// <summary>
    /// HashAlgorithmName is a struct without constants, so each case compares with == in a guard
    /// instead of using a constant pattern.
    /// </summary>
    public static HashAlgorithm MapHashAlgorithmName(HashAlgorithmName hashAlgorithmName)
    {
        return hashAlgorithmName switch
        {
            _ when hashAlgorithmName == HashAlgorithmName.SHA1 => HashAlgorithm.SHA1,
            _ when hashAlgorithmName == HashAlgorithmName.SHA256 => HashAlgorithm.SHA256,
            _ when hashAlgorithmName == HashAlgorithmName.SHA384 => HashAlgorithm.SHA384,
            _ when hashAlgorithmName == HashAlgorithmName.SHA512 => HashAlgorithm.SHA512,
            _ => throw new ArgumentException("Unsupported hash algorithm", "hashAlgorithm")
        };
    }

    /// <summary>
    /// Several vendor OIDs fold into DocumentSigning, so this mapping cannot be reversed
    /// one-to-one; any OID not listed becomes UnknownPurpose instead of throwing.
    /// </summary>
    public static CertificatePurposes MapOidToPurpose(string oid)
    {
        return oid switch
        {
            "1.3.6.1.5.5.7.3.3" => CertificatePurposes.CodeSigning,          // Code Signing
            "1.3.6.1.5.5.7.3.1" => CertificatePurposes.ServerAuthentication, // TLS Server Authentication
            "1.3.6.1.5.5.7.3.2" => CertificatePurposes.ClientAuthentication, // TLS Client Authentication
            "1.3.6.1.5.5.7.3.4" => CertificatePurposes.EmailProtection,      // S/MIME
            "1.3.6.1.5.5.7.3.8" => CertificatePurposes.TimeStamping,         // Timestamping
            "1.3.6.1.4.1.311.10.3.12" => CertificatePurposes.DocumentSigning,// Microsoft Document Signing
            "1.2.840.113583.1.1.5" => CertificatePurposes.DocumentSigning,   // Adobe PDF Signing
            "1.3.6.1.5.5.7.3.36" => CertificatePurposes.DocumentSigning,     // Office Document Signing (Microsoft Office)
            "2.5.29.37.0" => CertificatePurposes.AnyPurpose,                 // AnyPurpose (xs:any equivalent)
            _ => CertificatePurposes.UnknownPurpose
        };

    }
    
    /// <summary>
    /// Validates that a certificate's private key can be accessed and is valid for signing.
    /// This method does NOT throw for untrusted/self-signed certificates - only for inaccessible or invalid private keys.
    /// </summary>
    /// <param name="certificate">The certificate to validate.</param>
    /// <exception cref="InvalidOperationException">Thrown when the private key cannot be accessed or is invalid.</exception>
    public static void ValidatePrivateKeyAccess(X509Certificate2 certificate)
    {
        // Built before the try because every catch puts it into its message, and the filtered
        // InvalidOperationException catch below matches on this exact text.
        var certDescription = $"'{certificate.Subject}' (Thumbprint: {certificate.Thumbprint})";
        
        try
        {
            // Check RSA private key
            using var rsaKey = certificate.GetRSAPrivateKey();
            // RSA is tried first. A certificate that yields an RSA key never reaches the ECDSA
            // probe.
            if (rsaKey is not null)
            {
                // Validate we can perform a signing operation (dummy operation to verify access)
                _ = rsaKey.SignData(ReadOnlySpan<byte>.Empty, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // The probe signature is thrown away. Reaching this line only shows that the key
                // handle could sign.
                return;
            }

            // Check ECDSA private key
            using var ecdsaKey = certificate.GetECDsaPrivateKey();
            if (ecdsaKey is not null)
            {
                // Validate we can perform a signing operation
                _ = ecdsaKey.SignData(ReadOnlySpan<byte>.Empty, HashAlgorithmName.SHA256);
                return;
            }

            // Thrown inside the try, this lands in the filtered catch that matches
            // certDescription, so it is rethrown unchanged and not wrapped again.
            throw new InvalidOperationException($"Certificate {certDescription} does not have a supported private key (RSA or ECDSA).");
        }
        catch (CryptographicException cryptoEx)
        {
            // The account name appears only on Windows. On other platforms the text is empty, and
            // the messages still read correctly without it.
            var serviceAccountContext = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? $" '{WindowsIdentity.GetCurrent().Name}'"
                : string.Empty;
            
            // Windows CAPI/CNG error codes - these are the most common issues
            var message = cryptoEx.HResult switch
            {
                -2146893043 => $"Unable to access the private key of certificate {certDescription}. No credentials were available. This may happen if the service account{serviceAccountContext} lacks access to the key or the certificate is not correctly installed.",

                -2146893808 => $"Unable to access the private key of certificate {certDescription}. The keyset does not exist. This could indicate that the key was not properly imported or that the certificate store is corrupted.",
                
                // -2147024891: E_ACCESSDENIED - Access denied
                -2147024891 => $"Access to the private key of certificate {certDescription} was denied. This may be due to insufficient permissions. Check the key's ACL and ensure the running service account{serviceAccountContext} has access.",
                
                -2146893804 => $"The private key for certificate {certDescription} does not exist in the key container. The certificate may have been imported without its private key, or the key may have been deleted.",
                
                -2146893802 => $"Invalid parameter in the key container for certificate {certDescription}. The key container may be corrupted or incompatible with the current cryptographic provider.",
                
                -2146893811 => $"The key container for certificate {certDescription} is not defined. The private key may not have been imported correctly or the certificate store is damaged.",
                
                -2146893792 => $"Access to the private key of certificate {certDescription} was denied by the cryptographic provider. Ensure the service account{serviceAccountContext} has proper permissions to the key container.",
                
                -2146893794 => $"Cannot access the private key of certificate {certDescription} because a temporary profile is in use. This can occur when running as SYSTEM during Windows startup or in certain service contexts. Consider using a named service account or loading the certificate with EphemeralKeySet.",
                
                -2146893807 => $"The cryptographic service provider (CSP) failed to initialize for certificate {certDescription}. The CSP DLL may be missing, corrupted, or incompatible with the certificate's key algorithm.",
                
                -2146893799 => $"The key container entry for certificate {certDescription} is corrupted or invalid. The certificate may need to be re-imported.",
                
                -2146893816 => $"The algorithm used by certificate {certDescription} is not supported by the cryptographic provider. This may occur with certain elliptic curves or legacy algorithms on newer systems.",
                
                -2146893785 => $"Invalid parameter encountered while accessing the private key of certificate {certDescription}. The key may be corrupted or use unsupported parameters.",
                
                // Default case
                _ => $"An unexpected error occurred while accessing the private key of certificate {certDescription}. HRESULT: 0x{cryptoEx.HResult:X8}. Exception: {cryptoEx.Message}"
            };

            // The original CryptographicException is kept as the inner exception so its HResult
            // stays available to callers.
            throw new InvalidOperationException(message, cryptoEx);
        }
        catch (UnauthorizedAccessException unauthorizedEx)
        {
            // Each catch turns a different failure into InvalidOperationException, so callers only
            // need to handle that one type.
            throw new InvalidOperationException($"Unauthorized to access the private key of certificate {certDescription}.", unauthorizedEx);
        }
        catch (NotSupportedException notSupportedEx)
        {
            throw new InvalidOperationException($"The private key of certificate {certDescription} does not support signing or the algorithm is not supported on this platform.", notSupportedEx);
        }
        catch (InvalidOperationException invalidOpEx) when (invalidOpEx.Message.Contains(certDescription))
        {
            // Re-throw if it's already our formatted message
            throw;
        }
        catch (InvalidOperationException invalidOpEx)
        {
            // Reached only by InvalidOperationExceptions that do not carry certDescription, for
            // example ones raised by the key accessors.
            throw new InvalidOperationException($"Certificate {certDescription} does not contain a usable private key.", invalidOpEx);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Unexpected error while accessing the private key of certificate {certDescription}.", ex);
        }
    }


    /// <summary>
    /// With allowUntrustedRoot set, an unknown root is tolerated, but any other chain error still
    /// throws.
    /// </summary>
    public static void VerifyCertificateOrThrow(X509Certificate2 certificate, string certificateDescription, X509RevocationMode mode, bool allowUntrustedRoot )
    {
        // Build verification chain using shared helper
        X509Chain chain;
        bool result;

        try
        {
            (chain, result) = ChainBuilder.BuildVerificationChain(
                certificate,
                mode,
                allowUntrustedRoot,
                urlRetrievalTimeout: TimeSpan.FromSeconds(5)); // Reasonable timeout
        }
        catch (CryptographicException cex)
        {
            // Only a failure while building is caught here. A chain that builds but is invalid is
            // reported through the result flag below.
            throw new InvalidOperationException(
                $"Certificate '{certificateDescription}' validation failed with a cryptographic error: {cex.Message}",
                cex);
        }

        // The chain is disposed on both the success and the failure path; the reasons are read
        // before disposal.
        using (chain)
        {
            if (result)
                return; // Cert + chain are valid

            var reasons = ChainBuilder.FormatChainStatusReasons(chain);

            throw new InvalidOperationException($"Certificate {certificateDescription} failed validation. Reasons: {reasons}");
        }
    }

    public static void VerifyKeyUsageOrThrow(X509Certificate2 certificate, string certificateDescription)
    {
        if (!VerifyKeyUsage(certificate))
        {
            // Fails for a certificate whose EKU list lacks server authentication, as decided by
            // VerifyKeyUsage.
            throw new InvalidOperationException($"Certificate {certificateDescription} is not SSL compatible");
        }
    }



        /// <summary>
    /// Checks whether the supplied certificate is appropriate for TLS server authentication.
    /// </summary>
    /// <param name="certificate">The certificate to validate.</param>
    /// <returns>
    /// <c>true</c> if the certificate either has no Enhanced Key Usage extension – implying it can be used for any
    /// purpose – or explicitly allows the TLS <em>Server Authentication</em> EKU (OID 1.3.6.1.5.5.7.3.1).
    /// </returns>
    public static bool VerifyKeyUsage(X509Certificate2 certificate)
    {
        var isSslCompatible = false;
        var hasEnhancedKeyUsage = false;

        foreach (var extension in certificate.Extensions)
        {

            if ( extension.Oid?.Value == "2.5.29.37") // Enhanced key usage
            {
                hasEnhancedKeyUsage = true;
                // If the extension has the EKU OID but cannot be read as
                // X509EnhancedKeyUsageExtension, it still counts as present, so the result is
                // false.
                if (extension is X509EnhancedKeyUsageExtension enhancedKeyUsageExtension)
                {
                    var oids = enhancedKeyUsageExtension.EnhancedKeyUsages;
                    foreach (var oid in oids)
                    {
                        if (oid.Value == "1.3.6.1.5.5.7.3.1")
                        {
                            isSslCompatible = true;
                            break;
                        }
                    }
                }
            }
        }

        // A certificate without the EKU extension is accepted for any purpose, TLS server
        // included.
        if (!hasEnhancedKeyUsage)
        {
            // No enhanced key usage means all purposes are allowed
            isSslCompatible = true;
        }

        return isSslCompatible;
    }

    /// <summary>
    /// Creates a hash algorithm instance based on the specified hash algorithm name.
    /// </summary>
    /// <param name="name">The hash algorithm name (SHA256, SHA384, or SHA512).</param>
    /// <returns>An instance of the specified hash algorithm.</returns>
    /// <exception cref="NotSupportedException">Thrown when the hash algorithm is not supported.</exception>
    public static System.Security.Cryptography.HashAlgorithm CreateHashAlgorithm(HashAlgorithmName name)
    {
        // Matches on the name string. SHA1 is accepted by MapHashAlgorithm but not here, so it
        // throws NotSupportedException.
        return name.Name switch
        {
            "SHA256" => SHA256.Create(),
            "SHA384" => SHA384.Create(),
            "SHA512" => SHA512.Create(),
            _ => throw new NotSupportedException($"Hash algorithm '{name.Name}' is not supported.")
        };
    }

}
