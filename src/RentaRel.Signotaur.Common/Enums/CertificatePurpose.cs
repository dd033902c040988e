namespace RentaRel.Signotaur.Common.Enums;

/// <summary>
/// Values are implicit, numbered from 0 in declaration order, so inserting or reordering members
/// changes the number of every later member wherever it is stored as an integer.
/// </summary>
public enum CertificatePurpose
{
  ///<summary>Digital signature operations.</summary>
  CodeSigning,

  /// <summary>SSL/TLS server authentication (server side).</summary>
  ServerAuthentication,

  /// <summary>SSL/TLS client authentication (client side).</summary>
  ClientAuthentication,

  /// <summary>Email protection.</summary>
  EmailProtection,

  /// <summary>Digital timestamp (used for TSA certificates).</summary>
  TimeStamping,

  /// <summary>Document / PDF signing.</summary>
  DocumentSigning,

  /// <summary>Certificate is valid for any purpose.</summary>
  AnyPurpose,

  /// <summary>Could not determine the purpose from the certificate.</summary>
  UnknownPurpose
}
