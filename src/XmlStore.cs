using System.Xml.Linq;

namespace Soldefen
{
    class XmlStore
    {
        /// <summary>
        /// Returns the text of the element named key in the XML file.
        /// </summary>
        public static string GetXML(string file, string key)
        {
            return XDocument.Load(file).Root.Element(key).Value;
        }

        /// <summary>
        /// Sets the text of the element named key in the XML file and saves it.
        /// </summary>
        public static void UpdateXML(string file, string key, string value)
        {
            XDocument doc = XDocument.Load(file);
            doc.Root.Element(key).Value = value;
            doc.Save(file);
        }
    }
}
