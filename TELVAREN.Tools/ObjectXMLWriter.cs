/*
 * Serializes an object to an XML file with XmlSerializer for the given type, creating the file or
 * overwriting an existing one.
 */
using System;
using System.IO;
using System.Xml.Serialization;


namespace TELVAREN.Tools
{
    public class ObjectXMLWriter
    {        
        public ObjectXMLWriter()
        {
        }

        public static void write(object obj, String filename, Type type)
        {
            XmlSerializer serializer = new XmlSerializer(type);
            using StreamWriter writer = new StreamWriter(filename);
            serializer.Serialize(writer, obj);            
            // Close flushes the writer, and the using declaration disposes it again when the
            // method ends.
            writer.Close();            
        }
    }
}
