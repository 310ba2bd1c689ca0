// Stand-in for the CIM Agent framework (ChronusENG.CIMAgent.Utility.XML): an XML writer into a UTF-8 string.
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Utility.XML
{
    public interface IXmlWriterWithEncoding : IDisposable
    {
        void WriteStartElement(string name);

        void WriteAttributeString(string name, string value);

        void WriteEndElement();

        void Close();
    }

    /// <summary>
    /// 文字列に書くXMLライタ。ToString()で書いたXMLを返す。
    /// </summary>
    public class XmlWriterWithEncoding : IXmlWriterWithEncoding
    {
        private readonly StringWriter text = new Utf8StringWriter();
        private readonly XmlWriter writer;

        public XmlWriterWithEncoding()
        {
            writer = XmlWriter.Create(text);
        }

        public void WriteStartElement(string name) { writer.WriteStartElement(name); }

        public void WriteAttributeString(string name, string value) { writer.WriteAttributeString(name, value); }

        public void WriteEndElement() { writer.WriteEndElement(); }

        public void Close() { writer.Close(); }

        public void Dispose() { writer.Dispose(); }

        public override string ToString()
        {
            return text.ToString();
        }

        private class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }
        }
    }
}
