/*
 * Entry point of a console installer. It first checks that a .NET Framework of version 4.5 or
 * later is reported. It then builds arguments from the command line and runs the deployer only if
 * initialization succeeds. The deployer's install result is logged on every path, and exceptions
 * are logged rather than rethrown.
 */
using System;
using System.Text;
using System.Security;
using System.IO.Compression;
using System.Reflection;

namespace AgentSetup
{
    internal class Program
    {
        public Program() { }

        static void Main(string[] args)
        {
            // Registered first so exceptions that escape the try block below are logged before the
            // process exits.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(OnUnhandledException);

            try
            {
                Console.OutputEncoding = Encoding.UTF8;

                ConsoleLogger.LogInfo("*************** zenroTia Agent Remote Installation Start *****************");
                ConsoleLogger.LogInfo("");

                // Created before the version check so its InstallResult can be logged even when
                // the check or initialization fails.
                AgentDeployer deployer = new AgentDeployer();

                if (IsDotNetVersionSupported())
                {
                    AgentArguments arguments = new AgentArguments(args);

                    if (deployer.Initialize(arguments))
                    {
                        deployer.Execute();
                    }
                }

                ConsoleLogger.LogInfo("Status: " + deployer.InstallResult);
                ConsoleLogger.LogInfo("");
                ConsoleLogger.LogInfo("*************** zenroTia Agent Remote Installation End *******************");
            }
            catch (Exception ex)
            {
                ConsoleLogger.LogError("Main Exception: " + ex);
            }
        }

        static bool IsDotNetVersionSupported()
        {
            try
            {
                //Check for .NET version greather 4.5

                bool isPresent = false;
                foreach (string version in SystemInfo.GetInstalledDotNetVersions())
                {
                    if (!String.IsNullOrEmpty(version))
                    {
                        int majorVersion = 0;
                        int minorVersion = 0;
                        try
                        {
                            // Only the first two dot-separated parts are read. Fewer parts or a
                            // non-numeric part leaves both numbers at 0, which never qualifies.
                            var versionSplit = version.Split('.');
                            if (versionSplit != null && versionSplit.Length >= 2)
                            {
                                majorVersion = Convert.ToInt32(versionSplit[0]);
                                minorVersion = Convert.ToInt32(versionSplit[1]);
                            }
                        }
                        catch { }
                        // For example, "4.8.03761" gives 4 and 8 and passes, while "4.0.30319"
                        // gives 4 and 0 and fails. The loop stops at the first match.
                        if (majorVersion >= 4 && minorVersion >= 5)
                        {
                            isPresent = true;
                            break;
                        }
                    }
                }

                if (!isPresent)
                {
                    ConsoleLogger.LogError("Missing .NET framework. Please install .NET framework 4.5 or later, and try again.");
                    return false;
                }

                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Logs the exception object, then ends the process with exit code 0.
        /// </summary>
        static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ConsoleLogger.LogError("Unhandled Exception: " + e.ExceptionObject);
            Environment.Exit(0);
        }
    }
}
