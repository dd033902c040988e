/*
 * Decides whether a collected OCSP response or CRL may be kept for a target certificate. Each
 * public method parses the DER bytes and rejects data that does not cover the target, falls
 * outside its thisUpdate/nextUpdate window (with five minutes of slack before thisUpdate) or is
 * badly signed, logging a warning before returning false. OCSP signatures are checked against the
 * issuer or a delegate the issuer signed, and CRL signatures against the issuer alone. Both paths
 * share VerifySignature, which picks RSA or ECDSA from the signature algorithm OID.
 */
using Serilog;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RentaRel.Signotaur.Common.Extensions;
using RentaRel.Signotaur.Common.Utils;

namespace RentaRel.Signotaur.Common.Asn1;

public static class RevocationValidator
{
  /// <summary>
  /// Checks run in order: matching entry, Good status, validity window, authorised responder,
  /// signature; the first failure returns false.
  /// </summary>
  public static bool IsUsableOcsp(byte[] basicOcspResponse, X509Certificate2 target, X509Certificate2 issuer,
                                  DateTimeOffset now, ILogger logger)
  {
    try
    {
      var parsed = RevocationAsnParser.ParseBasicOcspResponse(basicOcspResponse);
      var wantSerial = EssAsn1.SerialNumberDerContent(target);
      // Only the first entry whose CertID matches the target serial and the issuer hashes is
      // judged; later matching entries are ignored.
      var response = parsed.Responses.FirstOrDefault(r => CertIdMatches(r.CertId, issuer, wantSerial));
      if (response == null)
      {
        logger.Warning("Collected OCSP response has no entry for {Subject}; omitting it.", target.Subject);
        return false;
      }

      if (response.Status != OcspCertStatus.Good)
      {
        logger.Warning("Collected OCSP response reports status '{Status}' for {Subject}; omitting it.", response.Status, target.Subject);
        return false;
      }

      // Example: with thisUpdate 12:00, now 11:56 passes and 11:54 fails; a missing nextUpdate
      // leaves no upper bound.
      if (now < response.ThisUpdate.AddMinutes(-5) || (response.NextUpdate is { } next && now > next))
      {
        logger.Warning("Collected OCSP response for {Subject} is outside its validity window (thisUpdate={ThisUpdate:o}, nextUpdate={NextUpdate:o}); omitting it.", target.Subject, response.ThisUpdate, response.NextUpdate);
        return false;
      }

      // Embedded certificates are loaded so a delegated responder can be found; the finally block
      // disposes them however the checks end, but the caller's issuer is left alone.
      var certs = parsed.CertificateDers
                        .Select(X509CertificateLoader.LoadCertificate)
                        .ToList();
      try
      {
        var responder = ResolveAuthorisedResponder(parsed.ResponderId, certs, issuer);
        if (responder == null)
        {
          logger.Warning("Collected OCSP response for {Subject} is not signed by an authorised responder; omitting it.", target.Subject);
          return false;
        }
        if (!VerifySignature(parsed.TbsData.Span, parsed.SignatureAlgorithmOid, parsed.Signature, responder))
        {
          logger.Warning("Collected OCSP response for {Subject} has an invalid responder signature; omitting it.", target.Subject);
          return false;
        }
        return true;
      }
      finally
      {
        foreach (var c in certs)
          c.Dispose();
      }
    }
    catch (Exception ex) when (ex is System.Formats.Asn1.AsnContentException or CryptographicException or FormatException)
    {
      logger.Warning("Collected OCSP response for {Subject} could not be parsed/validated ({Message}); omitting it.", target.Subject, ex.Message);
      return false;
    }
  }

  public static bool IsUsableCrl(byte[] crl, X509Certificate2 target, X509Certificate2 issuer,
                                 DateTimeOffset now, ILogger logger)
  {
    try
    {
      var parsed = RevocationAsnParser.ParseCertList(crl);
      // Same window rule as OCSP: five minutes of slack before thisUpdate, and no upper bound
      // without nextUpdate.
      if (now < parsed.ThisUpdate.AddMinutes(-5) || (parsed.NextUpdate is { } next && now > next))
      {
        logger.Warning("Collected CRL for {Subject} is outside its validity window; omitting it.", target.Subject);
        return false;
      }

      var wantSerial = EssAsn1.SerialNumberDerContent(target);
      // Revocation is found by comparing the target's serial content bytes with each listed
      // serial, byte for byte.
      if (parsed.RevokedSerialNumbers.Any(s => s.AsSpan().SequenceEqual(wantSerial)))
      {
        logger.Warning("Collected CRL lists {Subject} as revoked; omitting it.", target.Subject);
        return false;
      }

      // Signature is checked last and only against the issuer's own key; no delegate is looked
      // for.
      if (!VerifySignature(parsed.TbsData.Span, parsed.SignatureAlgorithmOid, parsed.Signature, issuer))
      {
        logger.Warning("Collected CRL for {Subject} is not validly signed by the issuer; omitting it.", target.Subject);
        return false;
      }
      return true;
    }
    catch (Exception ex) when (ex is System.Formats.Asn1.AsnContentException or CryptographicException or FormatException)
    {
      logger.Warning("Collected CRL for {Subject} could not be parsed/validated ({Message}); omitting it.", target.Subject, ex.Message);
      return false;
    }
  }

  /// <summary>
  /// Serial is compared first so the hashes are computed only for the right certificate; name and
  /// key hashes use the algorithm the CertID names, over the issuer's subject DER and public key
  /// bits.
  /// </summary>
  private static bool CertIdMatches(OcspCertId certId, X509Certificate2 issuer, byte[] wantSerial)
  {
    if (!certId.SerialNumber.AsSpan().SequenceEqual(wantSerial))
      return false;
    var hash = HashUtils.FromOid(certId.HashAlgorithmOid);
    var nameHash = HashUtils.ComputeHash(hash, issuer.SubjectName.RawData);
    var keyHash = HashUtils.ComputeHash(hash, issuer.PublicKey.EncodedKeyValue.RawData);
    return certId.IssuerNameHash.AsSpan().SequenceEqual(nameHash)
           && certId.IssuerKeyHash.AsSpan().SequenceEqual(keyHash);
  }

  /// <summary>
  /// Candidates are tried with embedded certificates first and the issuer last; one that matches
  /// the responder ID but fails the delegate rules is skipped, and null means none qualified.
  /// </summary>
  private static X509Certificate2? ResolveAuthorisedResponder(OcspResponderId responderId, List<X509Certificate2> certs, X509Certificate2 issuer)
  {
    foreach (var candidate in Candidates(certs, issuer))
    {
      // A key-based ID is the SHA-1 of the candidate's public key bits; a name-based ID is its raw
      // subject DER.
      var matches = responderId.ByKey
        ? SHA1.HashData(candidate.PublicKey.EncodedKeyValue.RawData).AsSpan().SequenceEqual(responderId.NameOrKey)
        : candidate.SubjectName.RawData.AsSpan().SequenceEqual(responderId.NameOrKey);
      if (!matches)
        continue;
      // A byte-identical issuer signs its own responses and needs no further checks.
      if (candidate.RawData.AsSpan().SequenceEqual(issuer.RawData))
        return candidate;
      // A delegate must name the issuer, carry the OCSP-signing usage and be signed by the issuer.
      if (candidate.IssuerName.RawData.AsSpan().SequenceEqual(issuer.SubjectName.RawData)
          && candidate.IsIntendedForOcspSigning()
          && IsSignedByIssuer(candidate, issuer))
        return candidate;
    }
    return null;
  }

  private static bool IsSignedByIssuer(X509Certificate2 candidate, X509Certificate2 issuer)
  {
    // Certificate ::= SEQUENCE { tbsCertificate, signatureAlgorithm, signatureValue }
    var certificate = new AsnReader(candidate.RawData, AsnEncodingRules.DER).ReadSequence();
    // The encoded tbsCertificate, tag and length included, is the data the issuer signed.
    var tbs = certificate.ReadEncodedValue();
    var algorithmOid = certificate.ReadSequence().ReadObjectIdentifier();
    return VerifySignature(tbs.Span, algorithmOid, certificate.ReadBitString(out _), issuer);
  }

  private static IEnumerable<X509Certificate2> Candidates(List<X509Certificate2> certs, X509Certificate2 issuer)
  {
    foreach (var c in certs)
      yield return c;
    yield return issuer;
  }

  private static bool VerifySignature(ReadOnlySpan<byte> data, string signatureAlgorithmOid, byte[] signature, X509Certificate2 signer)
  {
    // A signer whose key is not of the type the OID names gets null from the getter, so this
    // returns false instead of throwing.
    var (hash, isEcdsa) = SignatureAlgorithm(signatureAlgorithmOid);
    if (isEcdsa)
    {
      using var ecdsa = signer.GetECDsaPublicKey();
      // ECDSA signatures are expected as a DER SEQUENCE, not raw r and s.
      return ecdsa != null && ecdsa.VerifyData(data, signature, hash, DSASignatureFormat.Rfc3279DerSequence);
    }
    using var rsa = signer.GetRSAPublicKey();
    return rsa != null && rsa.VerifyData(data, signature, hash, RSASignaturePadding.Pkcs1);
  }

  /// <summary>
  /// Maps each listed OID to a hash and to RSA or ECDSA; any other OID throws
  /// CryptographicException, which the public methods catch.
  /// </summary>
  private static (HashAlgorithmName Hash, bool IsEcdsa) SignatureAlgorithm(string oid) => oid switch
  {
    "1.2.840.113549.1.1.5" => (HashAlgorithmName.SHA1, false),
    "1.2.840.113549.1.1.11" => (HashAlgorithmName.SHA256, false),
    "1.2.840.113549.1.1.12" => (HashAlgorithmName.SHA384, false),
    "1.2.840.113549.1.1.13" => (HashAlgorithmName.SHA512, false),
    "1.2.840.10045.4.3.2" => (HashAlgorithmName.SHA256, true),
    "1.2.840.10045.4.3.3" => (HashAlgorithmName.SHA384, true),
    "1.2.840.10045.4.3.4" => (HashAlgorithmName.SHA512, true),
    _ => throw new CryptographicException($"Unsupported revocation signature algorithm {oid}.")
  };
}
