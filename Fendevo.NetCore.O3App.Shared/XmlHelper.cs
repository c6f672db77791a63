/*
 * XML serialization helpers built on XmlSerializer. One pair works through byte streams in a given
 * encoding, and FromXml reads directly from a string.
 */
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Fendevo.NetCore.O3App.Shared
{
    /// <summary>
    /// XML 序列化与反序列化
    /// </summary>
    public static class XmlHelper
    {
        public static string XmlSerialize(object value, Encoding encoding)
        {
            using (var stream = new MemoryStream())
            {
                // The writer is disposed before ToArray so that its buffered text is flushed into
                // the stream.
                using (var writer = new StreamWriter(stream, encoding))
                {
                    // The serializer type comes from the runtime value, so value must not be null.
                    new XmlSerializer(value.GetType()).Serialize(writer, value);
                }
                // 去掉 StreamWriter 写入的字节顺序标记
                var bytes = stream.ToArray();
                // StreamWriter writes the encoding's preamble at the start of the stream, so
                // exactly that many bytes are skipped; an encoding with no preamble skips none.
                var preambleLength = encoding.GetPreamble().Length;
                return encoding.GetString(bytes, preambleLength, bytes.Length - preambleLength);
            }
        }

        public static T XmlDeserialize<T>(string xml, Encoding encoding)
        {
            // GetBytes produces no preamble, so the reader decodes the bytes with the given
            // encoding.
            using (var reader = new StreamReader(new MemoryStream(encoding.GetBytes(xml)), encoding))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static T FromXml<T>(this string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
