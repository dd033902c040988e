/*
 * Holds an immutable snapshot of a certificate's subject, thumbprint, friendly name and store
 * name, built either from an X509Certificate2 or from the four strings directly.
 */
using System.Security.Cryptography.X509Certificates;

namespace RentaRel.SSLCertificate.Tool;

public sealed class CertificateDetails
{
  private readonly string _subjectName;
  private readonly string _thumbprint;
  private readonly string _storeName;
  private readonly string _friendlyName;

  public CertificateDetails(X509Certificate2 certificate, string storeName) : this(certificate.SubjectName.Name, certificate.Thumbprint, certificate.FriendlyName, storeName)
  {
  }
  
  public CertificateDetails(string subjectName, string thumbprint, string friendlyName, string storeName)
  {
    _subjectName = subjectName;
    _thumbprint = thumbprint;
    _friendlyName = friendlyName;
    _storeName = storeName;
  }

  public string SubjectName => _subjectName;
  public string Thumbprint => _thumbprint;
  public string StoreName => _storeName;
  public string FriendlyName => _friendlyName;

  /// <summary>
  /// Prefers the friendly name and falls back to the subject when it is blank; e.g. friendly name
  /// '' with subject 'CN=web' in store 'My' gives 'CN=web (Store: My )'.
  /// </summary>
  public string Summary => (string.IsNullOrWhiteSpace(FriendlyName) ? SubjectName : FriendlyName) + $" (Store: {StoreName} )";
  

  public CertificateDetails Clone()
  {
    return new CertificateDetails(_subjectName, _thumbprint, _friendlyName, _storeName);
  }
}
