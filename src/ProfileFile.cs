/*
 * Turns captured rules and their looks into an Appearance Profiler XML profile and a CSV summary,
 * with each rule's Class indexing the looks list. The XML has a version element and then one
 * property rule per capture rule, each with Equal and Hidden false, followed by the profile name.
 * The XML declaration is added by hand and line endings are forced to CRLF. Sc gives a channel's
 * linear value, SafeName turns a profile name into a file name, and Csv quotes fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>The XML and CSV for a capture, split out so they can be tested offline.</summary>
    public static class ProfileFile
    {
        public static string BuildXml(string profileName, IList<ProfileRule> rules, IList<Look> looks)
        {
            StringBuilder xml = new StringBuilder();
            // A StringWriter reports UTF-16, so the writer's own declaration would name that
            // encoding; it is omitted here and a UTF-8 declaration is prepended at the end.
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true),
                OmitXmlDeclaration = true
            };

            using (StringWriter sw = new StringWriter(xml, CultureInfo.InvariantCulture))
            using (XmlWriter w = XmlWriter.Create(sw, settings))
            {
                w.WriteStartElement("Root");
                w.WriteStartElement("SingleFilePersistedItemVersion");
                // The xsd and xsi namespace declarations are written on both top-level elements.
                w.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
                w.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                w.WriteElementString("Version", "2");
                w.WriteEndElement();
                w.WriteStartElement("SingleFilePersistedItemAppearanceProfileV2");
                w.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
                w.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                w.WriteStartElement("Profile");

                foreach (ProfileRule r in rules)
                {
                    Look look = looks[r.Class];
                    w.WriteStartElement("PersistedItemAppearanceProfileRuleV2");
                    // FromProfileXml accepts rules by the PropertyRuleV2 ending of this xsi:type.
                    w.WriteAttributeString("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance", "PersistedItemAppearanceProfilePropertyRuleV2");
                    w.WriteElementString("Transparency", look.Transparency.ToString(CultureInfo.InvariantCulture));
                    w.WriteStartElement("Color");
                    // Alpha is always written as opaque, both as A 255 and as ScA 1.
                    w.WriteElementString("A", "255");
                    w.WriteElementString("R", look.R.ToString(CultureInfo.InvariantCulture));
                    w.WriteElementString("G", look.G.ToString(CultureInfo.InvariantCulture));
                    w.WriteElementString("B", look.B.ToString(CultureInfo.InvariantCulture));
                    w.WriteElementString("ScA", "1");
                    w.WriteElementString("ScR", Sc(look.R));
                    w.WriteElementString("ScG", Sc(look.G));
                    w.WriteElementString("ScB", Sc(look.B));
                    w.WriteEndElement();
                    w.WriteElementString("Hidden", "false");
                    w.WriteStartElement("Category");
                    // The Internal attribute carries the internal name, and the element text
                    // carries the display name.
                    w.WriteAttributeString("Internal", r.Prop.CategoryName);
                    w.WriteString(r.Prop.CategoryDisplay);
                    w.WriteEndElement();
                    w.WriteStartElement("Property");
                    w.WriteAttributeString("Internal", r.Prop.PropertyName);
                    w.WriteString(r.Prop.PropertyDisplay);
                    w.WriteEndElement();
                    w.WriteStartElement("Value");
                    w.WriteStartElement("data");
                    w.WriteAttributeString("type", "wstring");
                    w.WriteString(r.Value);
                    w.WriteEndElement();
                    w.WriteEndElement();
                    // Every captured rule uses Equal and is never hidden.
                    w.WriteElementString("Condition", "Equal");
                    w.WriteEndElement();
                }

                w.WriteEndElement();
                // The name follows the Profile element inside the V2 element, where FromProfileXml
                // looks for it.
                w.WriteElementString("Name", profileName);
                w.WriteEndElement();
                w.WriteEndElement();
            }

            // CRLF is first collapsed to LF and then every LF is expanded, so existing CRLFs do
            // not become CR CR LF.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" + xml.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        public static string BuildCsv(IList<ProfileRule> rules, IList<Look> looks)
        {
            StringBuilder csv = new StringBuilder();
            // The header has ten columns, and each row below appends the same ten values in the
            // same order.
            csv.Append("Rule,Category,Property,Value,Color,R,G,B,Transparency %,Parts\r\n");

            for (int i = 0; i < rules.Count; i++)
            {
                ProfileRule r = rules[i];
                Look look = looks[r.Class];
                // The rule number is the 1-based position in the list.
                csv.Append(i + 1).Append(',')
                    .Append(Csv(r.Prop.CategoryDisplay)).Append(',')
                    .Append(Csv(r.Prop.PropertyDisplay)).Append(',')
                    .Append(Csv(r.Value)).Append(',')
                    .Append(look.Hex).Append(',')
                    .Append(look.R).Append(',')
                    .Append(look.G).Append(',')
                    .Append(look.B).Append(',')
                    .Append(look.Transparency).Append(',')
                    .Append(r.Parts).Append("\r\n");
            }

            return csv.ToString();
        }

        /// <summary>A color channel (0..255), written back out as its linear 0..1 value.</summary>
        public static string Sc(byte c)
        {
            // The channel is scaled to 0..1 and decoded from sRGB; for example, 128 gives about
            // 0.2159. The float casts and G9 print a single-precision value.
            double x = (float)(c / 255d);
            return ((float)(x <= 0.04045 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4))).ToString("G9", CultureInfo.InvariantCulture);
        }

        /// <summary>A profile name as a Windows file name (replacing the characters it forbids).</summary>
        public static string SafeName(string name)
        {
            // Each invalid character becomes '-', so "A/B: pipes" becomes "A-B- pipes".
            HashSet<char> bad = new HashSet<char>(Path.GetInvalidFileNameChars());
            StringBuilder sb = new StringBuilder();
            foreach (char ch in name ?? "")
            {
                sb.Append(bad.Contains(ch) ? '-' : ch);
            }

            // Surrounding spaces and then trailing dots are removed, and a name left empty becomes
            // "Captured colors".
            string trimmed = sb.ToString().Trim().TrimEnd('.');
            return trimmed.Length == 0 ? "Captured colors" : trimmed;
        }

        private static string Csv(string s)
        {
            s = s ?? "";
            // Only fields with a comma, quote, CR or LF are quoted, with inner quotes doubled, so
            // a"b,c becomes "a""b,c".
            return s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        }
    }
}
