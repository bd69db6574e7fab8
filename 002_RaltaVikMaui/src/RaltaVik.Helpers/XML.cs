/*
 * Writes any object to an XML file with XmlSerializer and reads one back as a given type.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace RaltaVik.Helpers;

public static class XML
{
    public static void ToXmlFile(object obj, string path, bool indent)
    {
        // Creates or overwrites the file. The serializer uses the object's runtime type, so a
        // derived object is written with its own members.
        using (XmlWriter writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = indent }))
            new XmlSerializer(obj.GetType()).Serialize(writer, obj);
    }

    public static T FromXmlFile<T>(string path)
    {
        using (Stream stream = File.OpenRead(path))
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
    }
}
