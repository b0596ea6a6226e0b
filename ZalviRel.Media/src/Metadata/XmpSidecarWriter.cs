using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Storage;

namespace ZalviRel.Media.Metadata;

/// <summary>
/// Writes the photographer's metadata choices back into the <c>.xmp</c> sidecar. Only
/// <see cref="XmpSidecarData.Rating"/>, <see cref="XmpSidecarData.ColorLabel"/> and the keywords
/// are replaced; everything else in the sidecar is preserved. The result is written to a scratch
/// file first and then moved over the sidecar.
/// </summary>
public static class XmpSidecarWriter
{
    private static readonly XNamespace X = "adobe:ns:meta/";
    private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private static readonly XNamespace Xmp = "http://ns.adobe.com/xap/1.0/";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";

    /// <summary>
    /// Writes <paramref name="data"/> as the sidecar at <paramref name="sidecarPath"/>, creating
    /// a minimal one if there is none yet. Returns <c>false</c> when the sidecar cannot be
    /// written.
    /// </summary>
    public static bool Write(string sidecarPath, XmpSidecarData data)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sidecarPath);
        ArgumentNullException.ThrowIfNull(data);

        XDocument document;
        try
        {
            // A missing sidecar starts from a minimal packet; a damaged one is not replaced, so
            // its content is never lost.
            document = File.Exists(sidecarPath) ? XDocument.Load(sidecarPath) : NewDocument();
        }
        catch (Exception exception) when (exception is XmlException or IOException or UnauthorizedAccessException)
        {
            return false;
        }

        var descriptions = document.Descendants(Rdf + "Description").ToList();
        if (descriptions.Count == 0)
        {
            // With no description there is nowhere to put the properties, so nothing is written.
            return false;
        }

        // Our properties are rewritten wholly; a sidecar can carry them once per description and
        // would otherwise keep a stale one.
        foreach (var description in descriptions)
        {
            SetProperty(description, Xmp + "Rating", null);
            SetProperty(description, Xmp + "Label", null);
            description.Elements(Dc + "subject").Remove();
        }

        // All values go on the first description only; a null rating or blank label leaves that
        // property absent.
        SetProperty(descriptions[0], Xmp + "Rating", data.Rating?.ToString(CultureInfo.InvariantCulture));
        SetProperty(descriptions[0], Xmp + "Label", data.ColorLabel);
        // An empty keyword list writes no subject element at all rather than an empty bag.
        if (data.Keywords.Count > 0)
        {
            descriptions[0].Add(new XElement(Dc + "subject",
                new XElement(Rdf + "Bag", data.Keywords.Select(keyword => new XElement(Rdf + "li", keyword)))));
        }

        // A unique scratch name beside the sidecar keeps the final move on one volume and
        // concurrent writes apart.
        var scratchPath = sidecarPath + "." + Guid.CreateVersion7().ToString("N") + ".xmppart";
        try
        {
            var settings = new XmlWriterSettings
            {
                Indent = true, Encoding = new UTF8Encoding(false), OmitXmlDeclaration = document.Declaration is null,
            };
            using (var writer = XmlWriter.Create(scratchPath, settings))
            {
                document.Save(writer);
            }

            // The sidecar is replaced only after the full document is saved, so a failed save
            // leaves the old file intact.
            File.Move(scratchPath, sidecarPath, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed write removes its scratch file so no partial file is left beside the
            // sidecar.
            FileCleanup.TryDelete(scratchPath);
            return false;
        }
    }

    private static void SetProperty(XElement description, XName name, string? value)
    {
        // Either form of the property is dropped first, then written back as an attribute; a blank
        // value leaves neither.
        description.Element(name)?.Remove();
        description.SetAttributeValue(name, string.IsNullOrWhiteSpace(value) ? null : value);
    }

    private static XDocument NewDocument()
    {
        return new XDocument(
            new XProcessingInstruction("xpacket", "begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\""),
            new XElement(X + "xmpmeta",
                new XAttribute(XNamespace.Xmlns + "x", X.NamespaceName),
                new XElement(Rdf + "RDF",
                    new XAttribute(XNamespace.Xmlns + "rdf", Rdf.NamespaceName),
                    new XElement(Rdf + "Description",
                        new XAttribute(Rdf + "about", string.Empty),
                        new XAttribute(XNamespace.Xmlns + "xmp", Xmp.NamespaceName),
                        new XAttribute(XNamespace.Xmlns + "dc", Dc.NamespaceName)))),
            new XProcessingInstruction("xpacket", "end=\"w\""));
    }
}
