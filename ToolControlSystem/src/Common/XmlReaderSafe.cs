/*
 * Both methods create a new XmlSerializer for T on each call and keep the file open only during
 * that call, so the class holds no state and either method can be called alone.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Common
{
    /// <summary>
    /// XmlSerializer file load and save. Reading prohibits DTDs and resolves no external entities.
    /// </summary>
    public static class XmlReaderSafe
    {
        public static T ReadFromXmlFile<T>(string filePath)
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var reader = XmlReader.Create(filePath, settings))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static void WriteToXmlFile<T>(T item, string filePath)
        {
            // Passing false overwrites any existing file rather than appending to it, and a
            // missing file is created.
            using (var writer = new StreamWriter(filePath, false))
            {
                new XmlSerializer(typeof(T)).Serialize(writer, item);
            }
        }
    }
}
