using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Security.Cryptography.Xml;

namespace RentaRel.Signotaur.Common.Utils;
public static class XmlUtils
{
    /// <summary>
/// Loads an XML file with whitespace preserved.
/// </summary>
public static XmlDocument LoadXml(string path)
        {
            // Whitespace-only text nodes are kept, so later canonicalisation sees the file's
            // layout as it was; dropping them would change the canonical bytes.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(path);
            return doc;
        }

        /// <summary>
        /// Loads XML from a byte array with canonicalization-friendly settings:
        /// whitespace preserved, comments preserved. <paramref name="allowDtd"/>
        /// controls DTD processing — false rejects any XML with a DOCTYPE.
        /// Use for OPC part content where DTDs would be a security/injection
        /// risk rather than a signing issue.
        /// </summary>
        public static XmlDocument LoadXmlFromBytes(byte[] xmlBytes, bool preserveWhitespace = true, bool allowDtd = false)
        {
            // Empty input is rejected here with an ArgumentException instead of surfacing later as
            // a parse error.
            if (xmlBytes == null || xmlBytes.Length == 0)
                throw new ArgumentException("XML byte array cannot be null or empty.", nameof(xmlBytes));

            var doc = new XmlDocument
            {
                PreserveWhitespace = preserveWhitespace
            };

            // Both load attempts share these settings, so with allowDtd false a DOCTYPE fails the
            // retry as well, and the second XmlException reaches the caller.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = allowDtd ? DtdProcessing.Parse : DtdProcessing.Prohibit,
                IgnoreComments = false,
                IgnoreProcessingInstructions = false,
                XmlResolver = null // disable external entity resolution
            };

            try
            {
                // The stream is read-only over the caller's array, so loading never alters it.
                using (var ms = new MemoryStream(xmlBytes, writable: false))
                using (var reader = XmlReader.Create(ms, settings))
                {
                    doc.Load(reader);
                }
            }
            catch (XmlException)
            {
                // Try decoding as UTF-8 explicitly
                using (var sr = new StringReader(Encoding.UTF8.GetString(xmlBytes)))
                using (var reader = XmlReader.Create(sr, settings))
                {
                    // A reader over a string ignores the encoding named in the XML declaration, so
                    // bytes whose declaration disagrees with their UTF-8 content can still load
                    // here.
                    doc.Load(reader);
                }
            }

            return doc;
        }

        /// <summary>
        /// Canonicalises an element after copying it into a standalone document.
        /// Uses inclusive C14N without comments by default, or W3C exclusive
        /// C14N (RFC 3741) when <paramref name="exclusive"/> is true.
        /// </summary>
        public static byte[] CanonicaliseElement(XmlElement element, bool exclusive = false)
        {
            // The inclusive path reuses the source NameTable. Both paths keep whitespace-only text
            // between elements, since it is part of the canonical form.
            var fragment = exclusive ? new XmlDocument()
                                     : new XmlDocument(element.OwnerDocument.NameTable);
            fragment.PreserveWhitespace = true;
            // Only this element's subtree reaches the transform, so siblings and the rest of the
            // source document cannot affect the output.
            fragment.LoadXml(element.OuterXml);

            Transform canon = exclusive
                ? new XmlDsigExcC14NTransform()
                : new XmlDsigC14NTransform(includeComments: false);

            canon.LoadInput(fragment);
            // The canonical output is UTF-8. The transform stream is disposed once its bytes are
            // copied.
            using var stream = (Stream)canon.GetOutput(typeof(Stream))!;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Serialises an XmlDocument back to UTF-8 bytes without BOM and with no
        /// formatting/indentation.
        /// </summary>
        public static byte[] SerialiseToUtf8Bytes(XmlDocument doc)
        {
            using var ms = new MemoryStream();
            using (var writer = new XmlTextWriter(ms, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
            {
                Formatting = Formatting.None
            })
            {
                doc.Save(writer);
            }
            // ToArray runs after the writer block so flushed output is included, and
            // MemoryStream.ToArray still works after the writer has closed the stream.
            return ms.ToArray();
        }

        /// <summary>
        /// Finds the first element anywhere in <paramref name="doc"/> whose <c>Id</c>
        /// attribute matches <paramref name="id"/>.
        /// </summary>
        public static XmlElement FindElementById(XmlDocument doc, string id)
        {
            // Elements are visited in document order and the first match wins, so later duplicates
            // are never returned. Only an unprefixed, case-sensitive "Id" attribute matches.
            foreach (var el in doc.GetElementsByTagName("*").Cast<XmlElement>())
            {
                if (el.GetAttribute("Id") == id)
                    return el;
            }
            // Null means no element carries the id.
            return null;
        }
}
