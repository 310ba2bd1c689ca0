/*
 * Hands out one accessor per downstream agent IP address from a single process-wide factory,
 * creating each accessor on its first request and reusing it afterwards. The factory itself is
 * built lazily, and both its creation and the cache lookup-and-insert lock the same syncRoot
 * object, so the two steps never interleave.
 */
namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS
{
    using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.AccessorService.Accessor;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// 下位Agent Accessor 生成Fatoryクラス。
    /// </summary>
    public class CIMAgentAccessorFactoryRS : IAgentAccessorFactory<ICIMAgentAccessorRS>
    {
        /// <summary>
        /// CIMAgentアクセサインスタンス管理マップ
        /// </summary>
        private IDictionary<string, ICIMAgentAccessorRS> accessors = new Dictionary<string, ICIMAgentAccessorRS>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// 下位Agent Accessor 生成Fatoryクラス インスタンス生成
        /// </summary>
        private CIMAgentAccessorFactoryRS()
        {
        }

        /// <summary>
        /// 下位Agent Accessor 生成Fatoryクラス インスタンス取得
        /// </summary>
        public static CIMAgentAccessorFactoryRS Instance
        {
            get
            {
                // The first check skips the lock once the factory exists.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        // Checked again inside the lock, so two threads that both saw null still
                        // create only one factory.
                        if (instance == null)
                        {
                            instance = new CIMAgentAccessorFactoryRS();
                        }
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// 下位Agentへの接続線取得
        /// </summary>
        /// <param name="ipAddress">下位Agentの接続ipアドレス</param>
        /// <returns>接続線</returns>
        public ICIMAgentAccessorRS GetAccessor(string ipAddress)
        {
            // A null or empty address returns null, and nothing is cached for it.
            if (string.IsNullOrEmpty(ipAddress))
            {
                return null;
            }

            lock (syncRoot)
            {
                ICIMAgentAccessorRS accessor;
                // Keys compare ignoring case, so "Host-A" and "host-a" share one accessor.
                if (!accessors.TryGetValue(ipAddress, out accessor))
                {
                    // Each new accessor gets its own proxy factory.
                    accessor = new CIMAgentAccessorRS(ipAddress, new CIMAgentServiceProxyFactoryRS());
                    accessors.Add(ipAddress, accessor);
                }

                // Every later call with that address returns this same instance.
                return accessor;
            }
        }

        /// <summary>
        /// シングルトン構築に使うオブジェクト。
        /// </summary>
        private static object syncRoot = new object();

        /// <summary>
        /// Singletonインスタンス
        /// </summary>
        private static CIMAgentAccessorFactoryRS instance = null;
    }
}
