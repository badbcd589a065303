/*
 * Serializes every master's results into one XML document: a CuePointType element per master, a
 * CuePoint per result and a PropertyData per property. The writer targets a ".tmp" sibling, and
 * the destination is replaced only after the writer is disposed. After any failure, neither file
 * is left behind.
 */
using System.Text;
using System.Xml;
using SelvaTro.Algorithm;

namespace SelvaTro.Output;

/// <summary>
/// XML output file generation.
/// Uses XmlWriter for proper escaping handling; writes indented, atomically via temp file move.
/// </summary>
public static class ResultsWriter
{
    /// <summary>
    /// Returns true on success. On false the error is already printed and the temp file and
    /// destination have been deleted, with delete errors ignored.
    /// </summary>
    public static bool GenerateXMLOutput(List<Master> masters, string outputFilePath)
    {
        var tempFilePath = outputFilePath + ".tmp";
        try
        {
            // A four-space indent, "\n" line endings and UTF-8 without a byte order mark make the
            // output bytes independent of the platform.
            var settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "    ",
                NewLineChars = "\n",
                Encoding = new UTF8Encoding(false)
            };
            using (var writer = XmlWriter.Create(tempFilePath, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("SollaToOCRData");

                foreach (var master in masters)
                {
                    writer.WriteStartElement("CuePointType");
                    writer.WriteAttributeString("name", master.CuePointTypeName);

                    foreach (var data in master.Results)
                    {
                        writer.WriteStartElement("CuePoint");
                        // SwiftFloat writes whole-number positions with a trailing ".0", so 12
                        // seconds becomes "12.0".
                        writer.WriteAttributeString("positionSeconds", Host.SwiftFloat(data.PositionSeconds));

                        foreach (var prop in data.Properties)
                        {
                            writer.WriteStartElement("PropertyData");
                            writer.WriteAttributeString("name", prop.Name);
                            writer.WriteAttributeString("ocrTextData", prop.OcrTextData);
                            // WriteFullEndElement writes an explicit closing tag, so an
                            // attribute-only PropertyData gets an open and close pair instead of a
                            // self-closing tag.
                            writer.WriteFullEndElement();
                        }

                        writer.WriteFullEndElement(); // CuePoint
                    }

                    writer.WriteFullEndElement(); // CuePointType
                }

                writer.WriteFullEndElement(); // SollaToOCRData
                writer.WriteEndDocument();
            } // dispose/flush writer before file ops

            // The old destination is removed first, because File.Move with two arguments throws
            // when the target already exists.
            if (File.Exists(outputFilePath)) File.Delete(outputFilePath);
            File.Move(tempFilePath, outputFilePath);

            Host.Print("XML output successfully written to " + outputFilePath);
            Host.Print($"Detected {masters.Sum(m => m.Results.Count)} total sollato across all masters");
            return true;
        }
        catch (Exception ex)
        {
            Host.Print("Error writing XML output: " + ex.Message);
            try { File.Delete(tempFilePath); } catch { }
            try { File.Delete(outputFilePath); } catch { }
            return false;
        }
    }
}
