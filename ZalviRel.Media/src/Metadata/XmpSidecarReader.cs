using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using ZalviRel.Core.Ingest.Files;

namespace ZalviRel.Media.Metadata;

/// <summary>Reads the rating, colour label and keywords from a XMP sidecar.</summary>
public static class XmpSidecarReader
{
    private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private static readonly XNamespace Xmp = "http://ns.adobe.com/xap/1.0/";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace Lr = "http://ns.adobe.com/lightroom/1.0/";

    /// <summary>The sidecar that belongs to <paramref name="mediaPath"/>, if one exists.</summary>
    public static string? FindSidecar(string mediaPath) => MediaSidecars.FindXmp(mediaPath);

    /// <summary>
    /// Reads <paramref name="sidecarPath"/>. An unreadable file yields
    /// <see cref="XmpSidecarData.Empty"/> rather than an exception: a damaged sidecar must never
    /// stop an import.
    /// </summary>
    public static XmpSidecarData Read(string sidecarPath)
    {
        // Only the path is checked here; a missing or unreadable file is not an exception but an
        // empty result.
        ArgumentException.ThrowIfNullOrWhiteSpace(sidecarPath);

        XDocument document;
        try
        {
            document = XDocument.Load(sidecarPath);
        }
        catch (Exception exception) when (exception is XmlException or IOException or UnauthorizedAccessException)
        {
            return XmpSidecarData.Empty;
        }

        // A sidecar may split its properties over several descriptions, so all of them are
        // searched.
        var descriptions = document.Descendants(Rdf + "Description").ToList();
        if (descriptions.Count == 0)
        {
            return XmpSidecarData.Empty;
        }

        var rating = ReadRating(descriptions);
        var colorLabel = ReadValue(descriptions, Xmp + "Label");
        var keywords = ReadKeywords(descriptions);

        // Nothing found counts as no sidecar data at all, so callers see the same result as for a
        // damaged file.
        return rating is null && colorLabel is null && keywords.Count == 0
            ? XmpSidecarData.Empty
            : new XmpSidecarData(rating, colorLabel, keywords);
    }

    private static int? ReadRating(List<XElement> descriptions)
    {
        var value = ReadValue(descriptions, Xmp + "Rating");
        return value is not null
               && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rating)
            ? Math.Clamp(rating, 0, 5)
            : null;
    }

    /// <summary>The value belongs to whichever description carries it first; the others do not.</summary>
    private static string? ReadValue(List<XElement> descriptions, XName name)
    {
        foreach (var description in descriptions)
        {
            // The attribute form is checked before the element form within each description;
            // whitespace-only values are treated as absent.
            var attribute = description.Attribute(name)?.Value;
            if (!string.IsNullOrWhiteSpace(attribute))
            {
                return attribute.Trim();
            }

            var element = description.Element(name)?.Value;
            if (!string.IsNullOrWhiteSpace(element))
            {
                return element.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// The flat <c>dc:subject</c> keywords, without duplicates (ignoring case) and without the
    /// markers the automatic analysis added.
    /// </summary>
    private static List<string> ReadKeywords(List<XElement> descriptions)
    {
        var keywords = new List<string>();

        // Markers are collected first so a keyword is judged against the whole hierarchy, not only
        // entries seen so far.
        var analysisMarkers = ReadAnalysisKeywords(descriptions);

        foreach (var subject in descriptions.Elements(Dc + "subject"))
        {
            foreach (var entry in subject.Descendants(Rdf + "li"))
            {
                var keyword = entry.Value.Trim();
                // Markers match ignoring case through the set's comparer; the first spelling of a
                // duplicate wins.
                if (keyword.Length > 0
                    && !analysisMarkers.Contains(keyword)
                    && !keywords.Contains(keyword, StringComparer.OrdinalIgnoreCase))
                {
                    keywords.Add(keyword);
                }
            }
        }

        return keywords;
    }

    /// <summary>
    /// The leaves filed under the plugin's own root in <c>lr:hierarchicalSubject</c>, less any
    /// that also appear as a leaf elsewhere in the tree, plus the root itself.
    /// </summary>
    private static HashSet<string> ReadAnalysisKeywords(List<XElement> descriptions)
    {
        const string pluginRoot = "ingest.studio KI";
        var analysis = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var userLeaves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in descriptions.Elements(Lr + "hierarchicalSubject").Descendants(Rdf + "li"))
        {
            var components = entry.Value.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // A lone root with no child is treated as an ordinary leaf, not an analysis keyword.
            if (components.Length > 1 && components[0].Equals(pluginRoot, StringComparison.OrdinalIgnoreCase))
            {
                analysis.Add(components[^1]);
            }
            else if (components.Length > 0)
            {
                userLeaves.Add(components[^1]);
            }
        }

        // A leaf the user also filed elsewhere stays a real keyword even if the analysis added it
        // too.
        analysis.ExceptWith(userLeaves);
        // The root itself can also appear as a flat keyword and is always removed.
        analysis.Add(pluginRoot);
        return analysis;
    }
}
