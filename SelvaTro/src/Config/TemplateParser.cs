/*
 * Loads a configuration XML file into a ConfigData: optional OCR and sampling settings, then a
 * required Masters list whose Master elements are each built from rectangle-bearing PropertyData
 * children. The file is read into memory and loaded into an XmlDocument. Each step that cannot
 * continue prints an error through Host.Print and returns null rather than throwing. Bad
 * properties or masters are skipped with a warning, so a partly broken file still yields its valid
 * entries. The private helpers look only at direct child nodes and match element names exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using SelvaTro.Algorithm;

namespace SelvaTro.Config;

/// <summary>
/// Parses the configuration XML. <see cref="XmlDocument"/> exposes element children only through
/// <c>ChildNodes</c>, so the small helpers below filter them by name.
/// </summary>
public static class TemplateParser
{
    // Root element must contain Masters with Master elements. Each Master must contain valid
    // cuePointTypeName attribute and at least one PropertyData element.
    public static ConfigData? ParseConfigFile(string xmlFilePath)
    {
        // The whole file is read first so that a missing or unreadable file is reported separately
        // from malformed XML.
        byte[] xmlData;
        try { xmlData = System.IO.File.ReadAllBytes(xmlFilePath); }
        catch
        {
            Host.Print("Error: Unable to read configuration file at path: " + xmlFilePath);
            return null;
        }

        // With XmlResolver set to null, external resources referenced by the document are not
        // fetched during Load.
        var doc = new XmlDocument { XmlResolver = null };
        try
        {
            using var reader = new MemoryStream(xmlData);
            doc.Load(reader);
        }
        catch (Exception ex)
        {
            Host.Print("Error parsing XML document: " + ex.Message);
            return null;
        }

        // DocumentElement is taken as the root whatever its name; the root's name is never
        // checked.
        var root = doc.DocumentElement;
        if (root == null)
        {
            Host.Print("Error: No root element found in configuration file.");
            return null;
        }

        var configData = new ConfigData();

        // Parse OCR settings
        var ocr = FirstChildElement(root, "OCRSettings");
        // The level is kept only when the attribute is present and is exactly "fast" or
        // "accurate". Matching is case-sensitive, so "Fast" only produces the warning and leaves
        // the ConfigData value as it was.
        if (ocr != null && Attr(ocr, "recognitionLevel") is { } levelText)
        {
            if (levelText == "fast" || levelText == "accurate")
            {
                configData.OcrRecognitionLevel = levelText;
                Host.Print("OCR recognition level set to: " + levelText);
            }
            else
            {
                Host.Print($"Warning: Invalid OCR recognition level '{levelText}'. Using 'accurate' as default.");
            }
        }

        // Parse sampling settings
        var sampling = FirstChildElement(root, "SamplingSettings");
        if (sampling != null)
        {
            // Each sampling attribute is optional and parsed on its own; a missing or unparseable
            // value keeps the existing SamplingConfig value. InvariantCulture means "0.5" parses
            // under any locale while "0,5" is rejected.
            if (Attr(sampling, "coarseIntervalSeconds") is { } coarse
                && double.TryParse(coarse, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double c))
                configData.SamplingConfig.CoarseIntervalSeconds = c;

            if (Attr(sampling, "confidenceThreshold") is { } conf
                && float.TryParse(conf, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float cf))
                configData.SamplingConfig.ConfidenceThreshold = cf;

            if (Attr(sampling, "minimumTextLength") is { } min
                && int.TryParse(min, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int mtl))
                configData.SamplingConfig.MinimumTextLength = mtl;

            // The log shows the values in effect after parsing, defaults included, and is printed
            // only when a SamplingSettings element exists.
            Host.Print(
                $"Sampling settings: coarse={Host.SwiftDouble(configData.SamplingConfig.CoarseIntervalSeconds)}s, confidence={Host.SwiftFloat(configData.SamplingConfig.ConfidenceThreshold)}, minTextLength={configData.SamplingConfig.MinimumTextLength}");
        }

        // The OCR and sampling sections are optional, but without a Masters element the whole load
        // fails.
        var masters = FirstChildElement(root, "Masters");
        if (masters == null)
        {
            Host.Print("Error: Masters element not found in the configuration file.");
            return null;
        }

        var result = new List<Master>();
        int totalPropertyCount = 0;
        int uniquePropertyCount = 0;

        // Only direct Master children are visited, in document order, and that becomes the order
        // of ConfigData.Masters.
        foreach (var master in ChildElements(masters, "Master"))
        {
            // A master without this attribute is dropped together with all its properties.
            string? masterName = Attr(master, "cuePointTypeName");
            if (masterName == null)
            {
                Host.Print("Warning: Skipping master with missing cuePointTypeName attribute");
                continue;
            }

            var properties = new List<PropertyData>();
            foreach (var prop in ChildElements(master, "PropertyData"))
            {
                string? propName = Attr(prop, "name");
                string? leftText = Attr(prop, "left");
                string? topText = Attr(prop, "top");
                string? widthText = Attr(prop, "width");
                string? heightText = Attr(prop, "height");

                // All five attributes must exist and parse as invariant integers. A value such as
                // "10.5" fails and skips just this property, while negative left or top values
                // pass.
                if (propName == null || leftText == null || topText == null || widthText == null || heightText == null
                    || !int.TryParse(leftText, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int left)
                    || !int.TryParse(topText, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int top)
                    || !int.TryParse(widthText, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int width)
                    || !int.TryParse(heightText, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int height))
                {
                    Host.Print("Warning: Skipping property with invalid coordinates in master " + masterName);
                    continue;
                }

                // Zero or negative sizes are skipped, so every kept rectangle has a positive width
                // and height.
                if (width <= 0 || height <= 0)
                {
                    Host.Print("Warning: Skipping property " + propName + $" with invalid dimensions (w:{width}, h:{height})");
                    continue;
                }

                // The comparison is case-insensitive, so "TRUE" counts; an absent attribute or any
                // other value means not unique.
                bool isUnique = string.Equals(Attr(prop, "isUnique"), "true", StringComparison.OrdinalIgnoreCase);
                // Only properties that passed validation are counted here.
                if (isUnique) uniquePropertyCount++;

                properties.Add(new PropertyData
                {
                    Name = propName,
                    BoundingBox = new RectInt(left, top, width, height),
                    IsUnique = isUnique,
                });
            }

            // A master whose properties were all rejected is dropped, and none of its properties
            // count toward the totals.
            if (properties.Count == 0)
            {
                Host.Print("Warning: Master " + masterName + " has no valid properties, skipping");
                continue;
            }

            totalPropertyCount += properties.Count;

            // Use the bounding box of all properties as the master's bounding box (exact union, no slop)
            int minLeft = properties.Min(p => p.BoundingBox.Left);
            // The master box is the union of its property boxes. For properties with left/right
            // 10–40 and 50–90 and top/bottom 5–20 and 0–15, the box starts at (10, 0) with width
            // 80 and height 20.
            int minTop = properties.Min(p => p.BoundingBox.Top);
            int maxRight = properties.Max(p => p.BoundingBox.Right);
            int maxBottom = properties.Max(p => p.BoundingBox.Bottom);

            // Creating Master instance with exact union of properties
            result.Add(new Master
            {
                CuePointTypeName = masterName,
                BoundingBox = new RectInt(minLeft, minTop, maxRight - minLeft, maxBottom - minTop),
                Properties = properties,
            });
        }

        // The counts cover only kept masters and properties. An empty Masters element still
        // returns a ConfigData, with no masters.
        Host.Print($"Configuration loaded: {result.Count} masters with {totalPropertyCount} total properties (including {uniquePropertyCount} unique properties)");
        configData.Masters = result;
        return configData;
    }

    // MARK: - XmlDocument helpers

    private static XmlElement? FirstChildElement(XmlElement parent, string name)
    {
        // Matches the exact, case-sensitive name among direct children only and returns the first
        // match, so a repeated OCRSettings or SamplingSettings element is ignored.
        foreach (XmlNode node in parent.ChildNodes)
            if (node is XmlElement el && el.Name == name) return el;
        return null;
    }

    /// <summary>
    /// Yields each matching direct child lazily as the caller iterates; deeper elements with the
    /// same name are not found.
    /// </summary>
    private static IEnumerable<XmlElement> ChildElements(XmlElement parent, string name)
    {
        foreach (XmlNode node in parent.ChildNodes)
            if (node is XmlElement el && el.Name == name) yield return el;
    }

    /// <summary>
    /// Returns null only for an absent attribute; one that is present but empty comes back as text
    /// and goes through the same checks and parsing as any other value.
    /// </summary>
    private static string? Attr(XmlElement el, string name) => el.HasAttribute(name) ? el.GetAttribute(name) : null;
}
