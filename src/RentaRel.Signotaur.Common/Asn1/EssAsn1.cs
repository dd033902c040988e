using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography.X509Certificates;

namespace RentaRel.Signotaur.Common.Asn1;

public static class EssAsn1
{
  /// <summary>
  /// Always writes an explicit NULL parameter after the OID, so use it only for algorithms whose
  /// parameters are NULL.
  /// </summary>
  public static void WriteAlgorithmIdentifier ( AsnWriter writer, string algorithmOid )
  {
    using ( writer.PushSequence () )
    {
      writer.WriteObjectIdentifier ( algorithmOid );
      writer.WriteNull ();
    }
  }

  public static void WriteOtherHashAlgAndValue ( AsnWriter writer, string hashOid, ReadOnlySpan<byte> hashValue )
  {
    using ( writer.PushSequence () )
    {
      WriteAlgorithmIdentifier ( writer, hashOid );
      writer.WriteOctetString ( hashValue );
    }
  }

  // IssuerSerial ::= SEQUENCE {
  //   issuer        GeneralNames,
  //   serialNumber  CertificateSerialNumber }
  // GeneralNames    ::= SEQUENCE OF GeneralName
  // GeneralName     ::= [4] DirectoryName  (Name is a CHOICE; DirectoryName pins the rdnSequence form)
  // CertificateSerialNumber ::= INTEGER
  public static void WriteIssuerSerial ( AsnWriter writer, X509Certificate2 certificate )
  {
    // Context tag [4] selects the directoryName form of GeneralName; it is constructed, so the
    // Name is nested inside it.
    const int directoryNameTag = 4;

    using ( writer.PushSequence () )
    {
      using ( writer.PushSequence () )
      {
        // GeneralName: the raw issuer Name is already Name ::= CHOICE { rdnSequence }.
        using ( writer.PushSequence ( new Asn1Tag ( TagClass.ContextSpecific, directoryNameTag ) ) )
          writer.WriteEncodedValue ( certificate.IssuerName.RawData );
      }

      WriteCertificateSerial ( writer, certificate );
    }
  }

  public static byte [] EncodeIssuerSerial ( X509Certificate2 certificate )
  {
    AsnWriter writer = new AsnWriter ( AsnEncodingRules.DER );
    WriteIssuerSerial ( writer, certificate );
    return writer.Encode ();
  }

  // Encodes a certificate serial number as an INTEGER. The serial bytes are read as an unsigned
  // big-endian value, so a serial whose top bit is set is not taken as a negative number.
  public static void WriteCertificateSerial ( AsnWriter writer, X509Certificate2 certificate )
  {
    BigInteger value = new BigInteger ( certificate.SerialNumberBytes.Span, isUnsigned: true, isBigEndian: true );
    writer.WriteInteger ( value );
  }

  /// <summary>
  /// The content is read as signed two's complement, matching the bytes that SerialNumberDerContent
  /// returns.
  /// </summary>
  public static void WriteSerialFromDerContent ( AsnWriter writer, ReadOnlySpan<byte> serialDerContent )
  {
    BigInteger value = new BigInteger ( serialDerContent, isUnsigned: false, isBigEndian: true );
    writer.WriteInteger ( value );
  }

  /// <summary>
  /// Returns the INTEGER content bytes, including any leading 0x00 that DER adds when the top bit
  /// is set; for example serial bytes 80 01 become 00 80 01.
  /// </summary>
  public static byte [] SerialNumberDerContent ( X509Certificate2 certificate )
  {
    AsnWriter writer = new AsnWriter ( AsnEncodingRules.DER );
    WriteCertificateSerial ( writer, certificate );
    AsnReader reader = new AsnReader ( writer.Encode (), AsnEncodingRules.DER );
    // Re-reading the written INTEGER yields its minimal DER content, with redundant leading zeros
    // removed.
    return reader.ReadIntegerBytes ().ToArray ();
  }
}
