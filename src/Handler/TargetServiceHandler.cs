/*
 * Runs one named step for every target service. Each public method passes a command file name from
 * HAEnvironment to RunCommand. RunCommand reads the folder list, runs that file from each listed
 * folder that has it, and reports each exit code to the controller. Commands run one after another
 * and each is waited for, so one that never exits blocks the caller and every later folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using HAUtility;
using HAClientService.Controller;
using log4net;

namespace HAClientService.Handler
{
    /// <summary>
    /// Runs the commands of the target services: for each folder listed in TargetService.ini, the folder's command for the step, where it has one.
    /// </summary>
    internal class TargetServiceHandler
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly ClientServiceController controller;

        public TargetServiceHandler(ClientServiceController controller)
        {
            this.controller = controller;
        }

        public void InitializationCommandLine()
        {
            RunCommand(HAEnvironment.TARGET_INITIALIZATION_COMMAND);
        }

        public void TerminationCommandLine()
        {
            RunCommand(HAEnvironment.TARGET_TERMINATION_COMMAND);
        }

        public void StartCommandLine()
        {
            RunCommand(HAEnvironment.TARGET_START_COMMAND);
        }

        public void StopCommandLine()
        {
            RunCommand(HAEnvironment.TARGET_STOP_COMMAND);
        }

        public void StartTargetServices()
        {
            RunCommand(HAEnvironment.TARGET_SERVICES_START_COMMAND);
        }

        public void StopTargetServices()
        {
            RunCommand(HAEnvironment.TARGET_SERVICES_STOP_COMMAND);
        }

        private void RunCommand(string commandName)
        {
            string[] folders;
            try
            {
                // A missing or unreadable list ends the step with an error log, and nothing runs.
                folders = File.ReadAllLines(HAEnvironment.CLIENT_TARGETSERVICE_PATH);
            }
            catch (Exception e)
            {
                log.Error(string.Format("[TargetServiceHandler] RunCommand : {0} Exception - {1}", commandName, e.Message));
                return;
            }

            foreach (string folder in folders)
            {
                // Empty lines, and folders without this command, are skipped without a log.
                if (folder.Length == 0 || File.Exists(Path.Combine(folder, commandName)) == false)
                {
                    continue;
                }

                try
                {
                    // The path is made absolute against this process's current directory, the same
                    // one File.Exists checked. The command itself runs with its own folder as
                    // working directory.
                    ProcessStartInfo startInfo = new ProcessStartInfo(Path.GetFullPath(Path.Combine(folder, commandName)));
                    startInfo.WorkingDirectory = folder;
                    startInfo.UseShellExecute = false;
                    using (Process process = Process.Start(startInfo))
                    {
                        process.WaitForExit();
                        log.Debug(string.Format("[TargetServiceHandler] RunCommand : {0} of {1} - exit code {2}", commandName, folder, process.ExitCode));
                        // For an exit code of 3, the controller gets TARGET_SERVICE, the command
                        // name and 3, each followed by a bar.
                        controller.OnServiceProgressChanged("TARGET_SERVICE|" + commandName + "|" + process.ExitCode + "|");
                    }
                }
                catch (Exception e)
                {
                    // A command that cannot start is logged and no progress is reported for it,
                    // but the next folder still runs.
                    log.Error(string.Format("[TargetServiceHandler] RunCommand : {0} of {1} Exception - {2}", commandName, folder, e.Message));
                }
            }
        }
    }
}
