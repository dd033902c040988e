// Example caller of RentaRel.Signotaur.Common: makes a CA and a leaf whose AIA and CDP name the
// CA's OCSP and CRL addresses, answers an OCSP request for the leaf with a signed response, and
// asks RevocationValidator whether that response may be kept.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RentaRel.Signotaur.Common.Asn1;
using Serilog.Core;

var now = DateTimeOffset.UtcNow;
using var caKey = RSA.Create(2048);
var caRequest = new CertificateRequest("CN=Example CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
using var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddYears(1));

using var leafKey = RSA.Create(2048);
var leafRequest = new CertificateRequest("CN=Example Leaf", leafKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
leafRequest.CertificateExtensions.Add(new X509Extension("1.3.6.1.5.5.7.1.1",
  AccessLocationEncoding.EncodeAia(["http://ocsp.example.com"], ["http://ca.example.com/ca.crt"]), false));
leafRequest.CertificateExtensions.Add(new X509Extension("2.5.29.31",
  AccessLocationEncoding.EncodeCdp(["http://crl.example.com/ca.crl"]), false));
using var leaf = leafRequest.Create(ca, now.AddHours(-1), now.AddDays(30), [0x01, 0x23, 0x45]);

Console.WriteLine($"OCSP URLs: {string.Join(", ", CertificateAccessLocations.GetOcspUrls(leaf))}");
Console.WriteLine($"CRL URLs:  {string.Join(", ", CertificateAccessLocations.GetCrlUrls(leaf))}");

// The responder side: read the request, describe the leaf as good, sign with the CA's key.
var (certId, nonce) = OcspEncoding.ParseRequestCertId(OcspEncoding.BuildRequest(leaf, ca));
var responseData = OcspResponseBuilder.BuildResponseData(
  SHA1.HashData(ca.PublicKey.EncodedKeyValue.RawData), certId.HashAlgorithmOid, certId.IssuerNameHash,
  certId.IssuerKeyHash, certId.SerialNumber, OcspCertStatus.Good, null, now, now, now.AddDays(1), nonce);
var signature = caKey.SignData(responseData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var response = OcspEncoding.WrapBasicResponse(
  OcspResponseBuilder.AssembleBasicResponse(responseData, "1.2.840.113549.1.1.11", signature, []));

// The client side: unwrap the response and check it against the leaf and its issuer.
var basic = OcspEncoding.ExtractBasicResponse(response, Logger.None, "http://ocsp.example.com");
var usable = basic != null && RevocationValidator.IsUsableOcsp(basic, leaf, ca, now, Logger.None);
Console.WriteLine($"OCSP response usable for '{leaf.Subject}': {usable}");
