/*
 * Extension helpers that write an object to an XML file and read it back with XmlSerializer.
 * Saving serializes into memory and loads the result into an XmlDocument before writing it out.
 * Both read paths load an XmlDocument and pass its outer XML to one shared reader. A null object,
 * empty file name or blank text returns at once without touching any file.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

public static class XML
{
    public static void SerializeObject<T>(this T serializableObject, string fileName)
    {
        if (serializableObject == null) { return; }

        var xmlDocument = new XmlDocument();
        // Uses the runtime type, so a derived object writes its own members; reading uses
        // typeof(T).
        XmlSerializer serializer = new XmlSerializer(serializableObject.GetType());
        using (MemoryStream stream = new MemoryStream())
        {
            serializer.Serialize(stream, serializableObject);
            stream.Position = 0;
            xmlDocument.Load(stream);
            xmlDocument.Save(fileName);
        }
    }

    public static T DeSerializeObject<T>(string fileName)
    {
        if (string.IsNullOrEmpty(fileName)) { return default(T); }

        var xmlDoc = new XmlDocument();
        xmlDoc.Load(fileName);

        return DoDeSerializeText<T>(xmlDoc);
    }

    public static T DeSerializeText<T>(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) { return default(T); }

        var xmlDoc = new XmlDocument();
        xmlDoc.LoadXml(text);

        return DoDeSerializeText<T>(xmlDoc);
    }

    private static T DoDeSerializeText<T>(XmlDocument xmlDocument)
    {
        T objectOut = default(T);
        string xmlString = xmlDocument.OuterXml;

        using (StringReader read = new StringReader(xmlString))
        {
            Type outType = typeof(T);
            XmlSerializer serializer = new XmlSerializer(outType);
            // A null XmlResolver stops the reader from fetching external resources named in the
            // XML.
            using (XmlReader reader = new XmlTextReader(read) { XmlResolver = null })
            {
                objectOut = (T)serializer.Deserialize(reader);
            }
        }
        return objectOut;
    }
}
