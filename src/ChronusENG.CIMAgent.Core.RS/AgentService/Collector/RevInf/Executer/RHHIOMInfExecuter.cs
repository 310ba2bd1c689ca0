/*
 * Sets up the runner for RHHIOMInf.exe: the constructor fills the inherited logger and
 * outputFolder, and GetRevInfPath chooses which copy of the executable to launch.
 */
using System.IO;

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector.RevInf.Executer
{
    /// <summary>
    /// IOMINFの実行を行います。
    /// </summary>
    public class RHHIOMInfExecuter : RevInfExecuter, IRevInfExecuter
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public RHHIOMInfExecuter()
        {
            logger = Log.LoggerManager.Instance.GetLoggerByObject(this);
            // The parts are joined with the platform separator, giving <RS top
            // folder>\WELBETOR\hmi\save\Sysm on Windows.
            outputFolder = string.Join(Path.DirectorySeparatorChar.ToString(), ProductCollectorRS.GetRSTopFolder(), "WELBETOR", "hmi", "save", "Sysm");
        }

        /// <summary>
        /// CIMAgentからの実行パスを取得します。
        /// </summary>
        /// <returns>実行する際のパス</returns>
        protected override string GetRevInfPath()
        {
            string current = GetCurrentDirectoryRevInfPath("RHHIOMInf.exe");
            // A copy found through the current directory wins; otherwise the fixed program-folder
            // path is returned without checking that it exists.
            if (File.Exists(current))
            {
                return current;
            }
            else
            {
                return string.Join(Path.DirectorySeparatorChar.ToString(), ProductCollectorRS.GetRSTopFolder(), "WELBETOR", "program", "RHHIOMInf.exe");
            }
        }
    }
}
