/*
 * Runs an external revision-information program as a hidden child process and blocks until it
 * exits, checking the communication channel once a second so that a closed channel ends the wait.
 * A derived class supplies the program path through GetRevInfPath and must assign logger before
 * Execute runs. The output folder is only stored here, so a collector can set it and read it back
 * later. Any failure kills the process if it was started and is rethrown as a CIMAgentException.
 */
using System;
using System.Diagnostics;
using System.IO;
using Welbetor.IA.iPCS.ChronusENG.CIMAccessor;
using Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.Utility;
using Welbetor.IA.iPCS.ChronusENG.Log;

namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS.AgentService.Collector.RevInf.Executer
{
    public abstract class RevInfExecuter : IRevInfExecuter
    {
        protected string outputFolder = string.Empty;
        protected ILogger logger = null;

        public RevInfExecuter()
        {
        }

        abstract protected string GetRevInfPath();


        /// <summary>
        /// Failures while starting, waiting or checking the channel all reach the catch, so callers
        /// see one CIMAgentException that carries the original exception as its inner exception.
        /// </summary>
        public void Execute(string arguments)
        {
            string revInfPath = GetRevInfPath();
            DateTime startTime = DateTime.Now;
            logger.Info(string.Format("Execute {0} {1}", revInfPath, arguments));

            Process process = null;
            try
            {
                process = System.Diagnostics.Process.Start(
                    new ProcessStartInfo
                    {
                        FileName = revInfPath,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        Arguments = arguments,
                    });
                process.PriorityClass = ProcessPriorityClass.Normal;
                // WaitForExit with a one-second timeout returns false while the program is still
                // running, so the channel check gets a chance to throw once each second.
                while (!process.WaitForExit(1000))
                {
                    CommunicationObserver.ThrowIfChannelNotOpened();
                }
            }
            catch (Exception e)
            {
                if (process != null)
                {
                    try
                    {
                        // Kill errors are only logged, so the launch error thrown below is not
                        // replaced by them.
                        process.Kill();
                    }
                    catch (Exception ex)
                    {
                        logger.Error(string.Format("{0} cannot be killed.", revInfPath), ex);
                    }
                }
                throw new CIMAgentException(AgentResult.Fail, ErrorCodeDetailCIMAgent.RevInfLaunchErrorRS, string.Format("Failed to execute {0}.", revInfPath), e);
            }
            finally
            {
                if (process != null)
                {
                    process.Dispose();
                }
                // This runs on success and on failure, so every call logs its elapsed time.
                DateTime endTime = DateTime.Now;
                logger.Info(string.Format("Finish {0} {1} [{2} ms]", revInfPath, arguments, (endTime - startTime).TotalMilliseconds));
            }
        }

        public string GetOutputFolderPath()
        {
            return this.outputFolder;
        }

        public void SetOutputFolderPath(string outputFolder)
        {
            this.outputFolder = outputFolder;
        }

        protected string GetCurrentDirectoryRevInfPath(string exeFileName)
        {
            // Resolves the file next to the entry assembly rather than in the working directory.
            return Path.Combine(Directory.GetParent(System.Reflection.Assembly.GetEntryAssembly().Location).FullName, exeFileName);
        }

    }
}
