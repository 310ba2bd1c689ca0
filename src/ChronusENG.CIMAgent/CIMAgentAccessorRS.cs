/*
 * Gives callers a locked, self-reconnecting way to call the RS agent service on one host. The
 * constructor stores the address and factory and creates the first proxy. Each public call goes
 * through CallAgentMethod, which packs arguments into an object array, and then
 * CallAgentMethodCore, which invokes the proxy method by name via reflection under syncObject and
 * sorts failures. Communication failures and early timeouts drop the proxy and loop to build a new
 * one while the RetryChecker allows; other failures drop the proxy and throw CIMAgentException.
 */
namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Reflection;
    using System.ServiceModel;
    using Welbetor.IA.iPCS.ChronusENG.CIMAccessor;
    using Welbetor.IA.iPCS.ChronusENG.CIMAccessor.Utility;
    using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AgentService.Collector;
    using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.Utility;
    using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Utility;
    using Welbetor.IA.iPCS.ChronusENG.Log;

    /// <summary>
    /// CIMAgentアクセサ
    /// </summary>
    public class CIMAgentAccessorRS : ICIMAgentAccessorRS, IDisposable
    {
        /// <summary>
        /// CIMAgentアクセサ 生成
        /// </summary>
        /// <param name="ipAddress">接続先IPアドレス</param>
        /// <param name="factory">ServiceProxy作成クラス。</param>
        /// <exception cref="ArgumentNullException">ipAddress、またはfactoryがnullreferenceです</exception>
        public CIMAgentAccessorRS(string ipAddress, IServiceProxyFactory<ICIMAgentServiceRS> factory)
        {
            // Only null is rejected here; an empty address is left to the factory's Create.
            if (ipAddress == null)
            {
                throw new ArgumentNullException("ipAddress");
            }
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            // Field setup and first proxy creation run under the same syncObject as every later
            // call. An exception from factory.Create propagates out of the constructor.
            lock (syncObject)
            {
                this.IPAddress = ipAddress;
                this.factory = factory;
                this.logger = LoggerManager.Instance.GetLoggerByObject(this);
                ConnectIfNotConnected();
            }
        }

        /// <summary>
        /// IPアドレス取得
        /// </summary>
        public string IPAddress { get; private set; }

        /// <summary>
        /// SCS情報取得
        /// </summary>
        public AgentResult GetSCSInfo(string arguments, out string xml, out IDictionary<string, string> attachments, WCFInfoHolder holder)
        {
            // The name is taken from this frame by reflection and must match the proxy's
            // GetSCSInfo, because CallAgentMethodCore invokes the proxy method by that name;
            // renaming this method breaks the call.
            return this.CallAgentMethod(MethodInfo.GetCurrentMethod().Name, arguments, out xml, out attachments, holder);
        }

        /// <summary>
        /// リソース解放
        /// </summary>
        public void Dispose()
        {
            // CallAgentMethodCore calls Dispose while already holding syncObject. C# lock is
            // reentrant on the same thread, so that nested call does not block.
            lock (this.syncObject)
            {
                ICommunicationObject communicationObject = this.proxy as ICommunicationObject;
                if (communicationObject != null)
                {
                    try
                    {
                        // A faulted channel cannot be closed gracefully, so it is aborted;
                        // otherwise Close is tried first.
                        if (communicationObject.State != CommunicationState.Faulted)
                        {
                            communicationObject.Close();
                        }
                        else
                        {
                            communicationObject.Abort();
                        }
                    }
                    catch (CommunicationException)
                    {
                        // If Close fails with a communication error or timeout, Dispose aborts and
                        // does not throw; any other exception aborts and is rethrown.
                        communicationObject.Abort();
                    }
                    catch (TimeoutException)
                    {
                        communicationObject.Abort();
                    }
                    catch (Exception)
                    {
                        communicationObject.Abort();
                        throw;
                    }
                    finally
                    {
                        // Whatever the outcome, proxy is cleared so ConnectIfNotConnected creates
                        // a new one on the next call.
                        this.proxy = null;
                    }
                }
                else
                {
                    this.proxy = null;
                }
            }
        }

        /// <summary>
        /// Proxyで未接続かを判定して、接続処理
        /// </summary>
        private void ConnectIfNotConnected()
        {
            // "Connected" here only means a proxy object exists. An existing proxy's state is not
            // checked, so a broken proxy is replaced only after Dispose has set the field to null.
            if (this.proxy == null)
            {
                this.proxy = this.factory.Create(this.IPAddress);
            }
        }

        /// <summary>
        /// メソッドの返り値がSuccess以外のときにログに出力します。
        /// ここではXMLが余りログ出力するには巨大なので、ExceptionのみLOG出力する。
        /// </summary>
        /// <param name="result"></param>
        /// <param name="xml"></param>
        private void LogIfNotSuccess(AgentResult result, string xml)
        {
            if (result != AgentResult.AgentSuccess)
            {
                // Only the exception entries parsed from the result XML are written at Error
                // level, one log line each; on success nothing is logged here.
                IList<string> exceptionList = ExceptionXml.GetExceptionList(xml);

                foreach (var exp in exceptionList)
                {
                    logger.Error(exp);
                }
            }
        }

        /// <summary>
        /// Proxyを使用して下位Agentのメソッドを呼び出します。
        /// 通信が確立されていない、もしくは通信エラーの場合は、
        /// 通信確立 → メソッド呼び出し の順でリトライします。
        /// エラー時には例外を投げるため呼び出し元での例外処理を実装すること。
        /// </summary>
        /// <param name="name"></param>
        /// <param name="arguments"></param>
        /// <param name="xml"></param>
        /// <param name="attachments"></param>
        /// <param name="holder">Header情報ホルダ。nullの場合は、WCFHeaderを読み書きしない</param>
        /// <returns></returns>
        /// <exception cref="CIMAgentException">CIMAgentサーバとの通信に失敗した場合にスローされます</exception>
        /// <remarks >
        /// 使用するbindingの性格上、メッセージは順序保証されるため、ロック(lock)ステートメント を使って
        /// ロックすることで、同一インスタンスに対して同時に２つ以上のメソッド実行呼び出しが起ことはない
        /// </remarks>
        private AgentResult CallAgentMethod(string name, string arguments, out string xml, out IDictionary<string, string> attachments, WCFInfoHolder holder)
        {
            // Slot 0 carries the input, and slots 1 and 2 stand for the out parameters xml and
            // attachments. InvokeMember writes out values back into the array, so they are read
            // back by index afterwards, and the order must match the service method's signature.
            object[] args = new object[] { arguments, null, null };
            var result = this.CallAgentMethodCore(name, ref args, holder);
            // When the call ended in ActionNotSupportedException, slots 1 and 2 were never filled,
            // so xml and attachments come back null together with EngineeringAgentServerException.
            xml = (string)args[1];
            attachments = (IDictionary<string, string>)args[2];
            logger.Debug("Result of {0} method : {1}", name, result.ToString());
            logger.Debug(xml);
            this.LogIfNotSuccess(result, xml);
            return result;
        }

        /// <summary>
        /// Proxyを使用して下位Agentのメソッドを呼び出します。
        /// 通信が確立されていない、もしくは通信エラーの場合は、
        /// 通信確立 → メソッド呼び出し の順でリトライします。
        /// エラー時には例外を投げるため呼び出し元での例外処理を実装すること。
        /// </summary>
        /// <param name="name">メソッド名</param>
        /// <param name="objs">引数リスト</param>
        /// <param name="holder">Header情報ホルダ</param>
        private AgentResult CallAgentMethodCore(string name, ref object[] objs, WCFInfoHolder holder)
        {
            // The whole retry loop runs under syncObject, so calls on one instance never overlap
            // and a reconnect cannot race with another call's use of the proxy.
            lock (this.syncObject)
            {
                // One checker spans every attempt of this call, so its count builds up across
                // reconnects and starts fresh on the next call.
                RetryChecker checker = new RetryChecker();
                while (true)
                {
                    // 非接続であれば通信を確立する
                    this.ConnectIfNotConnected();

                    using (new CommunicationObserver(this.proxy as ICommunicationObject, this.logger))
                    using (MethodLogger methodLogger = new MethodLogger(this.logger, this.IPAddress, name))
                    {
                        Stopwatch watch = new Stopwatch();
                        try
                        {
                            using (IWCFHeaderRW wcfHeaderRW = (this.proxy as IWCFHeaderRWCreator).CreateWCFHeaderRW(holder))
                            {
                                wcfHeaderRW.WriteHeaderByWCFHolder(name);

                                // The stopwatch times only the invocation, and the finally stops
                                // it even when the call throws, because the timeout branch reads
                                // Elapsed afterwards.
                                watch.Start();
                                AgentResult result;
                                try
                                {
                                    result = (AgentResult)this.proxy.GetType().InvokeMember(
                                    name,
                                    BindingFlags.InvokeMethod,
                                    null,
                                    this.proxy,
                                    objs);
                                }
                                finally
                                {
                                    watch.Stop();
                                }

                                // Response headers are read only after a successful invocation; an
                                // exception skips this line.
                                wcfHeaderRW.ReadHeaderToWCFHolder(name, true);

                                methodLogger.Result = result.ToString();

                                return result;
                            }
                        }
                        catch (TargetInvocationException targetETC)
                        {
                            ErrorCode errCode;
                            string message;

                            if (targetETC.InnerException != null)
                            {
                                // An unsupported method is not raised to the caller. The proxy is
                                // dropped and a result code is returned instead of an exception,
                                // with no retry.
                                if (targetETC.InnerException is System.ServiceModel.ActionNotSupportedException)
                                {
                                    this.logger.Error(string.Format("{0} is not supported. [ErrorCode: {1}]", name, ErrorCodeDetailCIMAgent.AgentServiceMethodNotFound), targetETC.InnerException);

                                    this.Dispose();

                                    methodLogger.Result = AgentResult.EngineeringAgentServerException.ToString();

                                    return AgentResult.EngineeringAgentServerException;
                                }
                                else if (targetETC.InnerException is System.ServiceModel.Security.SecurityNegotiationException
                                 || targetETC.InnerException is System.ServiceModel.Security.SecurityAccessDeniedException)
                                {
                                    // WCF認証失敗
                                    errCode = ErrorCodeDetailCIMAgent.AgentServiceWcfUserAuthentificationError;
                                    // Authentication and access-denied failures are not retried
                                    // and go to the shared dispose-and-throw path below.
                                    message = string.Format("{0} is failed. (PermissionError)", name);
                                }
                                else if (targetETC.InnerException is System.ServiceModel.CommunicationObjectAbortedException)
                                {
                                    // These CommunicationException subtypes are tested before the
                                    // general CommunicationException branch, so an aborted channel
                                    // or missing endpoint is reported at once without retry.
                                    errCode = ErrorCodeDetailCIMAgent.AgentServiceCommunicationError;
                                    message = string.Format("{0} is failed. (Client channel is closed.)", name);
                                }
                                else if (targetETC.InnerException is System.ServiceModel.EndpointNotFoundException)
                                {
                                    errCode = ErrorCodeDetailCIMAgent.AgentServiceCommunicationError;
                                    message = string.Format("{0} is failed. (Endpoint is not found.)", name);
                                }
                                else if (targetETC.InnerException is System.ServiceModel.CommunicationException)
                                {
                                    // 通信エラー（メソッド失敗だが、接続エラー）
                                    // 再接続までしか、取り戻せない
                                    if (!checker.ShallRetry(false))
                                    {
                                        // Once the checker refuses another attempt, a general
                                        // communication failure is reported as a communication
                                        // error.
                                        errCode = ErrorCodeDetailCIMAgent.AgentServiceCommunicationError;
                                        message = string.Format("Connection Error:{0}", name);
                                    }
                                    else
                                    {
                                        // Dispose sets proxy to null, so continue returns to the
                                        // loop head, where ConnectIfNotConnected builds a new
                                        // proxy before the next attempt.
                                        this.Dispose();
                                        this.logger.Info("Try to reconnect with CIMAgentServiceRS.");
                                        checker.CountUp();

                                        continue;
                                    }
                                }
                                else if (targetETC.InnerException is System.TimeoutException)
                                {
                                    if (checker.ShallRetry(false)) // リトライカウント判定：上限に達していなければリトライ
                                    {
                                        // A timeout counts as a lost connection only if the
                                        // elapsed time plus a 10 second margin still fits in
                                        // SendTimeout. With a 60 s SendTimeout, a call failing
                                        // after 20 s gives 30 s ≤ 60 s and is retried. A call
                                        // failing after 55 s gives 65 s and is reported as a
                                        // timeout.
                                        TimeSpan elapsed = watch.Elapsed;
                                        elapsed = elapsed.Add(new TimeSpan(0, 0, 10)); //margin

                                        // The cast works because CIMAgentServiceProxyFactoryRS
                                        // builds CIMAgentServiceProxyRS, which derives from
                                        // ClientBase.
                                        if (elapsed.CompareTo(((ClientBase<ICIMAgentServiceRS>)this.proxy).Endpoint.Binding.SendTimeout) <= 0) // 前回タイムアウトは切断のよるものでないかの判定：SendTimeoutを超えていない
                                        {
                                            this.Dispose();
                                            this.logger.Info("Try to reconnect with CIMAgentServiceRS.");
                                            checker.CountUp();

                                            continue; // 前回のタイムアウトは、切断によるものとみなし、リトライ
                                        }
                                    }

                                    // タイムアウトエラー
                                    errCode = ErrorCodeDetailCIMAgent.AgentServiceTimeoutError;
                                    message = string.Format("Timeout Error:{0}", name);
                                }
                                else
                                {
                                    // Any other inner exception type, and a missing inner
                                    // exception below, are reported as internal errors.
                                    errCode = ErrorCodeDetailCIMAgent.InternalError;
                                    message = string.Format("{0} is failed.", name);
                                }
                            }
                            else
                            {
                                errCode = ErrorCodeDetailCIMAgent.InternalError;
                                message = string.Format("{0} is failed.", name);
                            }

                            // Every failure that is not retried ends here. It is logged with the
                            // inner exception, the proxy is dropped so the next call reconnects,
                            // and a CIMAgentException is thrown with the chosen error code and the
                            // original exception.
                            this.logger.Error(message, targetETC.InnerException);
                            this.Dispose();

                            methodLogger.Result = AgentResult.AgentError.ToString();

                            throw new CIMAgentException(AgentResult.AgentError, errCode, message, targetETC.InnerException);
                        }
                        catch (Exception ex)
                        {
                            // Only exceptions not wrapped in TargetInvocationException reach here,
                            // such as failures creating, writing or reading the WCF header
                            // reader/writer; they are never retried. A CIMAgentException thrown by
                            // the sibling catch above is not caught here.
                            string message = string.Format("{0} is failed.", name);
                            this.logger.Error(message, ex);
                            this.Dispose();

                            methodLogger.Result = AgentResult.AgentError.ToString();

                            throw new CIMAgentException(AgentResult.AgentError, ErrorCodeDetailCIMAgent.InternalError, message, ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ServiceProxy作成クラス
        /// </summary>
        private IServiceProxyFactory<ICIMAgentServiceRS> factory;

        /// <summary>
        /// ServiceProxy
        /// </summary>
        private ICIMAgentServiceRS proxy;

        /// <summary>
        /// ロガー
        /// </summary>
        private ILogger logger;

        /// <summary>
        /// 排他制御用オブジェクト
        /// </summary>
        private object syncObject = new object();
    }
}
