using System;
using System.Linq;
using System.Xml;

namespace OnTheFlyUnzipper.Tests
{
    /// <summary>
    /// Writes and reads the settings file that the tab and the service share.
    /// </summary>
    static class Settings
    {
        static readonly String[] names = { "Language", "paths", "UsePrefix", "Rename", "Delete", "CreateDirectory" };

        public static void Write(String file, params String[] values)
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("settings"));
            for (int i = 0; i < names.Length; i++)
            {
                doc.DocumentElement.AppendChild(doc.CreateElement(names[i])).InnerText = values[i];
            }
            doc.Save(file);
        }

        /// <summary>
        /// The values in the order of Write, joined by '|'.
        /// </summary>
        public static String Read(String file)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            return String.Join("|", names.Select(name => doc.DocumentElement[name].InnerText));
        }
    }
}
