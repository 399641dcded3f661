using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Soldefen
{
    class WikiFormatter
    {
        /// <summary>
        /// Appends a channel line to the day's log while LOG_Status is 1: as a wiki list item
        /// (speaker in bold, action in italics) when the format is "wiki", else as it is.
        /// </summary>
        public static void CallFormatting(string format, string line)
        {
            if (XmlStore.GetXML("./xml/Master.xml", "LOG_Status") != "1") return;
            if (format == "wiki")
            {
                line = Regex.Replace(line, @"^([^<*]*)(\*.*)", "$1''$2''");
                line = "* " + Regex.Replace(line, @"^([^<*]*)(<[^>]*>)", "$1'''$2'''");
            }
            Directory.CreateDirectory("./logs");
            File.AppendAllText("./logs/" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt", line + Environment.NewLine);
        }
    }
}
