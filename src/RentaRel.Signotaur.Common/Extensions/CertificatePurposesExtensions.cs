/*
 * Adds an IsDocumentSigningOnly property to CertificatePurposes values: true when DocumentSigning
 * is set and CodeSigning is not.
 */
using RentaRel.Signotaur.Common.Enums;

namespace RentaRel.Signotaur.Common.Extensions
{
  public static class CertificatePurposesExtensions
  {
    extension(CertificatePurposes purposes)
    {
      public bool IsDocumentSigningOnly => purposes.HasFlag(CertificatePurposes.DocumentSigning) && !purposes.HasFlag(CertificatePurposes.CodeSigning);
    }
  }
}
