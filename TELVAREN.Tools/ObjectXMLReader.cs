/*
 * Deserializes an object of the given type from an XML file with XmlSerializer and returns it as
 * object for the caller to cast.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;


namespace TELVAREN.Tools
{
    public class ObjectXMLReader
    {
        public ObjectXMLReader()
        {
        }

        public static object read(String filename, Type type)
        {                                    
            XmlSerializer serializer = new XmlSerializer(type);
            // Any DTD is ignored and no resolver is set, so external resources named in the file
            // are not fetched.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (StreamReader reader = new StreamReader(filename))
            using (XmlReader xmlReader = XmlReader.Create(reader, settings))
            {
                return serializer.Deserialize(xmlReader);
            }
        }
    }
}
