// Stand-in for the CIM Agent framework (ChronusENG.CIMAccessor.Utility): WCF message headers of a call and method logging.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Welbetor.IA.iPCS.ChronusENG.Log;

namespace Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Utility
{
    /// <summary>
    /// WCFヘッダの情報: 送るヘッダ(InputWCFHeader)とメソッド毎に受け取ったヘッダ(OutputWCFHeader)
    /// </summary>
    public class WCFInfoHolder
    {
        public const string WCFHeader_PC_Name = "PCName";
        public const string WCFHeader_Request_Id = "RequestId";

        public IDictionary<string, string> InputWCFHeader { get; set; } = new Dictionary<string, string>();

        public IDictionary<string, IDictionary<string, string>> OutputWCFHeader { get; } = new Dictionary<string, IDictionary<string, string>>();

        public void AddHeaderArgs(string key, string value)
        {
            InputWCFHeader[key] = value;
        }
    }

    /// <summary>
    /// WCFヘッダの読み書き
    /// </summary>
    public interface IWCFHeaderRW : IDisposable
    {
        WCFInfoHolder WCFHeaderInfo { get; set; }

        void WriteHeaderByWCFHolder(string methodName);

        void ReadHeaderToWCFHolder(string methodName, bool overwrite);
    }

    /// <summary>
    /// WCFヘッダの読み書きオブジェクトの生成
    /// </summary>
    public interface IWCFHeaderRWCreator
    {
        IWCFHeaderRW CreateWCFHeaderRW(WCFInfoHolder holder = null);
    }

    /// <summary>
    /// 現在の呼び出しのメッセージヘッダを読み書きする。
    /// チャネルを渡すとクライアント側の呼び出しのスコープを作る。ホルダが無ければ何もしない。
    /// </summary>
    public class WCFHeaderRW : IWCFHeaderRW
    {
        private const string HeaderNamespace = "urn:Welbetor.IA.iPCS.ChronusENG:WCFHeader";

        private readonly OperationContextScope scope;

        public WCFHeaderRW(IContextChannel channel, WCFInfoHolder holder = null)
        {
            WCFHeaderInfo = holder;
            if (channel != null)
            {
                scope = new OperationContextScope(channel);
            }
        }

        public WCFInfoHolder WCFHeaderInfo { get; set; }

        public void WriteHeaderByWCFHolder(string methodName)
        {
            var context = OperationContext.Current;
            if (WCFHeaderInfo == null || context == null)
            {
                return;
            }
            foreach (var header in WCFHeaderInfo.InputWCFHeader)
            {
                context.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader(header.Key, HeaderNamespace, header.Value));
            }
        }

        public void ReadHeaderToWCFHolder(string methodName, bool overwrite)
        {
            var context = OperationContext.Current;
            if (WCFHeaderInfo == null || context == null || (!overwrite && WCFHeaderInfo.OutputWCFHeader.ContainsKey(methodName)))
            {
                return;
            }
            var read = new Dictionary<string, string>();
            var headers = context.IncomingMessageHeaders;
            for (int i = 0; headers != null && i < headers.Count; i++)
            {
                if (headers[i].Namespace == HeaderNamespace)
                {
                    read[headers[i].Name] = headers.GetHeader<string>(i);
                }
            }
            WCFHeaderInfo.OutputWCFHeader[methodName] = read;
        }

        public void Dispose()
        {
            if (scope != null)
            {
                scope.Dispose();
            }
        }
    }

    /// <summary>
    /// 呼び出し元の情報
    /// </summary>
    public interface IClientContext
    {
    }

    /// <summary>
    /// メソッドの開始と終了(結果付き)をログに書く。
    /// </summary>
    public class MethodLogger : IDisposable
    {
        private readonly ILogger logger;
        private readonly string name;

        public MethodLogger(ILogger logger, string name)
            : this(logger, null, name)
        {
        }

        public MethodLogger(ILogger logger, string name, IClientContext context)
            : this(logger, null, name)
        {
        }

        public MethodLogger(ILogger logger, string text, string name)
        {
            this.logger = logger;
            this.name = name;
            logger.Info("Start {0} {1}", name, text);
        }

        public string Result { get; set; }

        public void Dispose()
        {
            logger.Info("End {0} Result={1}", name, Result);
        }
    }
}
