// Stand-in for the CIM Agent framework (ChronusENG.CIMAccessor.DataModel): result XML writer, RevInf text reader, enums.
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Welbetor.IA.iPCS.ChronusENG
{
    /// <summary>
    /// 列挙値のIDと名前
    /// </summary>
    public class EnumIdNamePair<T> where T : struct
    {
        public EnumIdNamePair(T value)
        {
            Id = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            Name = value.ToString();
        }

        public int Id { get; private set; }

        public string Name { get; private set; }
    }
}

namespace Welbetor.IA.iPCS.ChronusENG.CIMAccessor.DataModel
{
    /// <summary>
    /// 取得モード
    /// </summary>
    public enum AcquisitionMode
    {
        Recent,
        Monitor,
    }

    /// <summary>
    /// 追加情報の種類
    /// </summary>
    public enum AdditionalDataType
    {
        SystemDefined,
    }

    /// <summary>
    /// Status属性を持つルート要素の結果XMLを書く。
    /// </summary>
    public class ResultWriter : IDisposable
    {
        private readonly StringBuilder builder = new StringBuilder();
        private readonly XmlWriter writer;

        public ResultWriter(string root, AgentResult result)
        {
            writer = XmlWriter.Create(builder, new XmlWriterSettings { OmitXmlDeclaration = true });
            writer.WriteStartElement(root);
            WriteAttributeString("Status", result);
        }

        public void WriteAttributeString(string name, object value)
        {
            writer.WriteAttributeString(name, ToText(value));
        }

        public void WriteElementString(string name, object value)
        {
            writer.WriteElementString(name, ToText(value));
        }

        public IDisposable WriteStartElement(string name)
        {
            writer.WriteStartElement(name);
            return new ElementEnd(writer);
        }

        public void WriteRaw(string xml)
        {
            writer.WriteRaw(xml);
        }

        public string Close()
        {
            writer.WriteEndElement();
            writer.Flush();
            return builder.ToString();
        }

        public void Dispose()
        {
            writer.Dispose();
        }

        private static string ToText(object value)
        {
            if (value is AgentResult && (AgentResult)value == AgentResult.Success)
            {
                return "Success"; // Success, NORMAL_END and AgentSuccess are one value: write the same name always
            }
            return value is DateTime ? ((DateTime)value).ToString("s", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private class ElementEnd : IDisposable
        {
            private readonly XmlWriter writer;

            public ElementEnd(XmlWriter writer)
            {
                this.writer = writer;
            }

            public void Dispose()
            {
                writer.WriteEndElement();
            }
        }
    }

    /// <summary>
    /// RevInfのテキスト出力を正規表現で読む。
    /// </summary>
    public class TxtReader
    {
        private readonly string content;

        public TxtReader(string content)
        {
            this.content = content ?? string.Empty;
        }

        /// <summary>
        /// 行単位で一致したグループ target の値(前後の空白を除く)。無ければnull。
        /// </summary>
        public string GetValue(string pattern)
        {
            var match = Regex.Match(content, pattern, RegexOptions.Multiline);
            return match.Success ? match.Groups["target"].Value.Trim() : null;
        }

        /// <summary>
        /// GetValueの値を日時として返す。読めなければnull。
        /// </summary>
        public DateTime? GetDateTime(string pattern)
        {
            DateTime value;
            if (DateTime.TryParse(GetValue(pattern), CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// 行をまたいで一致したグループ targetContent の内容。無ければnull。
        /// </summary>
        public string GetContent(string pattern)
        {
            var match = Regex.Match(content, pattern, RegexOptions.Singleline);
            return match.Success ? match.Groups["targetContent"].Value : null;
        }

        /// <summary>
        /// 内容のバイト列
        /// </summary>
        public byte[] GetDump()
        {
            return Encoding.UTF8.GetBytes(content);
        }
    }
}
