using System;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.Utility;

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS
{
    /// <summary>
    /// サポートリビジョンの属性
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public class SupportedRevisionAttributeRS : SupportedRevisionAttribute
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="revision">引数のサポートリビジョン</param>
        public SupportedRevisionAttributeRS(string revision, bool isRevInfNecessary) : base(revision, isRevInfNecessary)
        {
        }
    }
}
