using System.ServiceModel;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Accessor.RS.Args;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Accessor.RS.Result;

namespace Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Accessor.RS
{
    /// <summary>
    /// ICIMAccessorServiceRS
    /// </summary>
    [ServiceContract]
    public interface ICIMAccessorServiceRS
    {
        /// <summary>
        /// SCSのリビジョン情報とライセンス情報を取得します。
        /// </summary>
        /// <param name="args">メソッド引数</param>
        /// <returns>実行結果</returns>
        [OperationContract]
        GetSCSInfoRetVal GetSCSInfo(GetSCSInfoArgs args);
    }
}
