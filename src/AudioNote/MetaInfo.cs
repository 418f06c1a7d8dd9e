/*
 * Plain data record whose three public fields XmlSerializer reads and writes as named XML
 * elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace AudioNote
{
    public class MetaInfo
    {
        [XmlElement("notePath")]
        public string notePath;

        [XmlElement("pdfPath")]
        public string pdfPath;

        /// <summary>
        /// XmlElement on a list writes one repeated element per entry, with no wrapping element.
        /// </summary>
        [XmlElement("audioFileURI")]
        public List<string> audioFileURI;
    }
}
