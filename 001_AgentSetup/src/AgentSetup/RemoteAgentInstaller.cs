/*
 * Installs an agent setup on a named machine and waits for the agent service to reach a running
 * state, and reports each outcome as an AgentControlStatus with a Status flag and an Error text.
 * For another machine, InstallAgent starts the setup through a WmiClient and then polls a setup
 * log that ReadLog fetches over an admin share, until the log gives a result code and the process
 * is gone. For the local machine, it runs a helper executable through RunProcess and reads the log
 * once afterwards. ParseResultCode pulls the code out of the log text and GetErrorDescription
 * turns a non-zero code into a message. The domain, user and password fixed at construction are
 * used for every WMI connection, share connection, impersonation and helper call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Threading;

using zenroTia.Agent.Installer;

namespace AgentSetup
{
    class RemoteAgentInstaller
    {
        /// <summary>
        /// Credentials set only by the public constructor; every method in the class uses them.
        /// </summary>
        private string _domain = string.Empty;
        private string _userName = string.Empty;
        private string _password = string.Empty;

        /// <summary>
        /// Name of the log file that the setup writes into the setup folder; ReadLog reads it under
        /// the same folder name that was used to build the setup path.
        /// </summary>
        private string _logFileName = "setup.log";
        private int _setupTimeoutSeconds = 300; // Setup execution timeout - 5 mins.
        private int _serviceTimeoutSeconds = 120; // Agent service execution timeout - 2 mins.

        /// <summary>
        /// Kept private so that an instance can't be made without the three credential values.
        /// </summary>
        private RemoteAgentInstaller()
        {
        }

        internal RemoteAgentInstaller(string domain,
                    string userName,
                    string password)
        {
            _domain = domain;
            _userName = userName;
            _password = password;
        }

        /// <summary>
        /// Opens its own WMI connection and checks the named service every 3 seconds for up to
        /// _serviceTimeoutSeconds, which is about 40 checks at 120 seconds. Status becomes true
        /// only when the reported state, compared without case, is "running". If time runs out,
        /// Status stays false and Error holds the message from the last check.
        /// </summary>
        internal AgentControlStatus WaitForServiceRunning(string machineName,
                            string serviceName)
        {
            AgentControlStatus _status = new AgentControlStatus();

            try
            {
                WmiClient _agentManager = new WmiClient(machineName,
                                                        _domain,
                                                        _userName,
                                                        _password);

                // An empty return is taken as a connected client; any other text becomes the
                // status error and no polling takes place.
                string errorMessage = _agentManager.Connect();

                if (string.IsNullOrEmpty(errorMessage))
                {
                    DateTime processStartTime = System.DateTime.UtcNow;

                    while (System.DateTime.UtcNow.Subtract(processStartTime).TotalSeconds <= _serviceTimeoutSeconds)
                    {
                        if (_agentManager.ServiceExists(serviceName))
                        {
                            string serviceStatus = string.Empty;
                            // If this call fails, serviceStatus may stay empty, so the message
                            // below then reads "in  state." and the call's own error text is
                            // dropped.
                            errorMessage = _agentManager.GetServiceState(serviceName, out serviceStatus);

                            if (string.IsNullOrEmpty(errorMessage))
                            {
                                if (serviceStatus.ToLower() == "running")
                                {
                                    _status.Status = true;
                                    _status.Error = string.Empty;
                                    // Leaves before the state message below and before the sleep,
                                    // so a running service returns at once with an empty Error.
                                    break;
                                }
                            }

                            // Overwritten on each pass, so only the last state observed is
                            // reported after a timeout.
                            _status.Error = "Agent service(" + serviceName +
                                            ") in " + serviceStatus + " state.";
                        }
                        else
                        {
                            _status.Error = "Agent service(" + serviceName + ") is not created.";
                        }

                        System.Threading.Thread.Sleep(new System.TimeSpan(0, 0, 3)); // 3 seconds
                    }
                }
                else
                {
                    _status.Error = errorMessage;
                }
            }
            catch (Exception exc)
            {
                // A failed connection or any failed call ends the wait at once, with the exception
                // text as the error.
                _status.Error = exc.Message;
            }

            return _status;
        }

        /// <summary>
        /// There are two ways to install. On another machine, the setup is started through WMI and
        /// the log is polled. On this machine, the helper tool runs the setup and the log is read
        /// once afterwards. In both, a log resultcode of 0 means success.
        /// </summary>
        internal AgentControlStatus InstallAgent(string machineName,
                            string folderName,
                            string setupFileName,
                            string profilePath,
                            string toolsPath,
                            string architecture,
                            bool isLocalMachine)
        {
            AgentControlStatus _status = new AgentControlStatus();

            try
            {
                if (!isLocalMachine)
                {
                        // The WMI client lives only for this call and is used both to start the
                        // setup and later to check whether its process still exists.
                        WmiClient _agentManager = new WmiClient(machineName,
                                                                _domain,
                                                                _userName,
                                                                _password);

                        string errorMessage = _agentManager.Connect();

                        if (string.IsNullOrEmpty(errorMessage))
                        {
                            // setupPath = agent setup present in profile path.
                            string setupPath = profilePath + @"\" + folderName + @"\" + setupFileName;

                            int processId;
                            // processId is kept so each later pass can tell whether the setup
                            // process is still alive.
                            errorMessage = _agentManager.StartProcess(setupPath, out processId);

                            if (string.IsNullOrEmpty(errorMessage))
                            {
                                DateTime executionStartTime = System.DateTime.UtcNow;

                                // Polls every 5 seconds. Each pass re-reads the whole log and
                                // keeps the latest problem in Error, so a log that is missing or
                                // has no result code yet just means another pass until
                                // _setupTimeoutSeconds.
                                while (true)
                                {
                                    DateTime currentTime = System.DateTime.UtcNow;

                                    TimeSpan elapsedTime = currentTime.Subtract(executionStartTime);

                                    if (elapsedTime.TotalSeconds <= _setupTimeoutSeconds)
                                    {
                                        string logText = string.Empty;
                                        errorMessage = ReadLog(machineName,
                                            folderName, _logFileName, out logText);

                                        // Agent service installation validation.
                                        if (string.IsNullOrEmpty(errorMessage))
                                        {
                                            // Can throw if the text after the marker is not a
                                            // whole number; the outer catch then returns that
                                            // message and polling stops.
                                            int? result = ParseResultCode(logText);

                                            if (!result.HasValue)
                                            {
                                                _status.Error = "Result not available.";
                                            }
                                            else if (result == 0)
                                            {
                                                // A result of 0 counts as success only once the
                                                // setup process has also ended, so a log written
                                                // before the process exits does not end the wait
                                                // early.
                                                if (!_agentManager.ProcessExists(processId))
                                                {
                                                    _status.Status = true;

                                                    break;
                                                }
                                                else
                                                {
                                                    _status.Error = "zenroTia agent installation process not completed.";
                                                }
                                            }
                                            else
                                            {
                                                // A non-zero code does not stop the loop, so a
                                                // failing setup is retried until the timeout and the
                                                // message ends up after the timeout prefix.
                                                _status.Error = GetErrorDescription(result.Value);
                                            }
                                        }
                                        else
                                        {
                                            _status.Error = errorMessage;
                                        }
                                    }
                                    else
                                    {
                                        // Keeps the last error as the reason behind the timeout,
                                        // for example "zenroTia agent installation timeout. Result
                                        // not available."
                                        _status.Error = "zenroTia agent installation timeout. " + _status.Error;

                                        break;
                                    }

                                    System.Threading.Thread.Sleep(new System.TimeSpan(0, 0, 5)); // 5 seconds
                                }
                            }
                            else
                            {
                                _status.Error = errorMessage;
                            }
                        }
                        else
                        {
                            _status.Error = errorMessage;
                        }

                }
                else
                {
                    string remoteExecutorPath = string.Empty;
                    // Compared without case, so "X86" also picks eGRemote32.exe; any other value,
                    // empty included, picks eGRemote.exe.
                    if (architecture.ToLower().Equals("x86"))
                    {
                        remoteExecutorPath = toolsPath + @"\eGRemote32.exe";
                    }
                    else
                    {
                        remoteExecutorPath = toolsPath + @"\eGRemote.exe";
                    }

                    // remoteArguments = eGRemote.exe arguments.
                    string remoteArguments = @"\\" + machineName +
                        " /user:" + _domain + @"\" + _userName +
                        @" /pwd:" + _password + @" /R /T:" + _setupTimeoutSeconds +
                        @" /D:" + profilePath + @"\" + folderName + @" """ +
                        setupFileName + @"""";

                    string processOutput = string.Empty;
                    // The same timeout goes to the helper through /T and to RunProcess, which
                    // kills the helper once it runs that long.
                    string runError = RunProcess(remoteExecutorPath,
                        remoteArguments,
                        _setupTimeoutSeconds,
                        out processOutput);

                    // The log is read only when the run had no error and its combined output has
                    // no "failed" in any case; in every other case there is no log check.
                    if (string.IsNullOrEmpty(runError) && !processOutput.ToLower().Contains("failed"))
                    {
                        string logText = string.Empty;
                        string readError = ReadLog(machineName,
                            folderName, _logFileName, out logText);

                        if (string.IsNullOrEmpty(readError))
                        {
                            int? resultCode = ParseResultCode(logText);

                            if (!resultCode.HasValue)
                            {
                                _status.Error = "Result not available.";
                            }
                            else if (resultCode == 0)
                            {
                                _status.Status = true;
                            }
                            else
                            {
                                _status.Error = GetErrorDescription(resultCode.Value);
                            }
                        }
                        else
                        {
                            _status.Error = readError;
                        }
                    }
                    else if (runError.ToLower() == "timeout")
                    {
                        _status.Error = "zenroTia agent installation timeout.";
                    }
                    else
                    {
                        // Also reached with an empty runError when the output contained "failed",
                        // and the message is then a line break followed by the output.
                        _status.Error = runError + "\n " + processOutput;
                    }
                }
            }
            catch (Exception exc)
            {
                _status.Error = exc.Message;
            }

            return _status;
        }

        /// <summary>
        /// Parses the log text and returns the installation resultCode.
        /// </summary>
        /// <param name="logText">content of the setup log.</param>
        private int? ParseResultCode(string logText)
        {
            // Stays null for a null log or a log without the marker, which callers report as
            // "Result not available."
            int? _resultCode = null;

            if (logText != null)
            {
                if (logText.ToLower().Contains("resultcode="))
                {
                    // Empty entries are kept, so index 1 is always the text after the first
                    // marker, also in a log that begins with it.
                    string codeText = logText.ToLower().Split(new string[] { "resultcode=" },
                        System.StringSplitOptions.None)[1];

                    // Only the first line after the marker is kept. For "ResultCode=-3\r\nDone",
                    // the text after the marker is "-3\r\ndone", the first line is "-3\r" and Trim
                    // leaves "-3", which gives -3.
                    codeText = codeText.Split(new char[] { '\n' })[0];

                    // Convert.ToInt32 throws on text that is not a number, for example when the
                    // marker ends the log and the text after it is empty; callers rely on their
                    // own catch.
                    _resultCode = Convert.ToInt32(codeText.Trim());
                }
            }

            return _resultCode;
        }

        /// <summary>
        /// Run specified exe with arguments.
        /// Once process completed, captures output and error message and return along with actual error, if any.
        /// </summary>
        /// <param name="timeoutSeconds">timeout in seconds.</param>
        private string RunProcess(string fileName,
            string arguments, int timeoutSeconds, out string processOutput)
        {
            string error = string.Empty;
            processOutput = string.Empty;

            try
            {
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.FileName = fileName;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;

                process.Start();

                // Both streams are read while the process runs, so a process that writes more
                // than a pipe buffer holds is not blocked until the timeout kills it.
                System.Threading.Tasks.Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
                System.Threading.Tasks.Task<string> errorTask = process.StandardError.ReadToEndAsync();

                DateTime processStartTime = System.DateTime.UtcNow;

                bool isTimeout = false;

                // Checks for exit every 2 seconds, so a run can last up to about 2 seconds past
                // timeoutSeconds before it is killed.
                while (!process.HasExited)
                {
                    if (System.DateTime.UtcNow.Subtract(processStartTime).TotalSeconds >= timeoutSeconds)
                    {
                        // The process may exit between the loop test and this check, so it is
                        // checked again before Kill.
                        if (!process.HasExited)
                        {
                            process.Kill();
                        }

                        isTimeout = true;

                        break;
                    }

                    System.Threading.Thread.Sleep(new System.TimeSpan(0, 0, 2));
                }

                if (isTimeout)
                {
                    error = "Timeout";
                }

                // Blocks until both streams close, which happens after a normal exit or after
                // Kill. The standard output comes first, then a line break and the standard error.
                processOutput = outputTask.Result + "\n " + errorTask.Result;
                process.Dispose();
            }
            catch (Exception exc)
            {
                error = exc.Message;
            }

            return error;
        }

        /// <summary>
        /// Reads the whole log file as UTF-8 from the machine's admin share into content, and
        /// returns an error text that is empty on success. It first tries a share connection with
        /// the stored credentials. If that fails, it impersonates the same user and goes on only if
        /// the share directory is then reachable. Either way it disconnects and reverts before it
        /// returns.
        /// </summary>
        private string ReadLog(string machineName,
            string folderName, string fileName, out string content)
        {
            string _error = string.Empty;
            content = string.Empty;

            NetworkShare _networkPathManager = null;
            UserImpersonation _windowsCredentialManager = null;

            bool _useExistingConnection = false;
            string errorMessage = string.Empty;

            try
            {
                // The admin share path is the base for both the directory check and the log file
                // path.
                string networkPath = SystemInfo.GetAdminSharePath(machineName);

                _networkPathManager = new NetworkShare(networkPath,
                                                       _domain,
                                                       _userName,
                                                       _password);

                errorMessage = _networkPathManager.Connect();

                if (string.IsNullOrEmpty(errorMessage))
                {
                    _useExistingConnection = true;
                }
                else
                {
                    // The connect error is kept so it can be returned if the fallback below also
                    // fails; it is cleared only when the directory turns out to be reachable.
                    _error = errorMessage;

                    _windowsCredentialManager = new UserImpersonation();

                    errorMessage = _windowsCredentialManager.ImpersonateUser(_domain,
                        _userName, _password);

                    if (string.IsNullOrEmpty(errorMessage))
                    {
                        // Use existing connection if network path directory available.
                        if (Directory.Exists(networkPath))
                        {
                            _useExistingConnection = true;
                            _error = string.Empty;
                        }
                    }
                }

                if (_useExistingConnection)
                {
                    string logFilePath = networkPath + "\\" + folderName + "\\" + fileName;

                    if (File.Exists(logFilePath))
                    {
                        content = File.ReadAllText(logFilePath, System.Text.Encoding.UTF8);
                    }
                    else
                    {
                        // A missing file is turned into an exception so that the catch below
                        // returns its message. While polling, this only means the setup has not
                        // written the log yet.
                        throw new FileNotFoundException(fileName + " - file not found");
                    }
                }
                else
                {
                    // Replaces the saved connect error when neither the share nor the impersonated
                    // access worked.
                    _error = "Failed to connect with network path";
                }
            }
            catch (Exception exc)
            {
                _error = exc.Message;
            }
            finally
            {
                if (_networkPathManager != null)
                {
                    // Runs whenever the share object was created, even if its Connect call failed.
                    // The text returned by this and by RevertImpersonation does not change the
                    // result.
                    errorMessage = _networkPathManager.Disconnect();

                    _networkPathManager.Dispose();
                }

                if (_windowsCredentialManager != null)
                {
                    errorMessage = _windowsCredentialManager.RevertImpersonation();

                    _windowsCredentialManager.ReleaseResources();
                }
            }

            return _error;
        }

        /// <summary>
        /// Maps a setup result code to the fixed message listed for it. Any code not listed gets
        /// the generic text with the number added, so -13 gives "Unknown failure. Error code: -13".
        /// </summary>
        private string GetErrorDescription(int resultCode)
        {
            string _description = string.Empty;

            if (resultCode == 0)
            {
                _description = "Successful.";
            }
            else if (resultCode == -1)
            {
                _description = "General error.";
            }
            else if (resultCode == -2)
            {
                _description = "Invalid mode.";
            }
            else if (resultCode == -3)
            {
                _description = "Required data not found in the Setup.iss file.";
            }
            else if (resultCode == -4)
            {
                _description = "Not enough memory available.";
            }
            else if (resultCode == -5)
            {
                _description = "File does not exist.";
            }
            else if (resultCode == -6)
            {
                _description = "Cannot write to the response file.";
            }
            else if (resultCode == -7)
            {
                _description = "Unable to write to the log file.";
            }
            else if (resultCode == -8)
            {
                _description = "Invalid path to the InstallShield Silent response file.";
            }
            else if (resultCode == -9)
            {
                _description = "Not a valid list type (string or number).";
            }
            else if (resultCode == -10)
            {
                _description = "Data type is invalid.";
            }
            else if (resultCode == -11)
            {
                _description = "Unknown error during setup.";
            }
            else if (resultCode == -12)
            {
                _description = "Dialogs are out of order.";
            }
            else if (resultCode == -51)
            {
                _description = "Cannot create the specified folder.";
            }
            else if (resultCode == -52)
            {
                _description = "Cannot access the specified file or folder.";
            }
            else if (resultCode == -53)
            {
                _description = "Invalid option selected.";
            }
            else
            {
                _description = "Unknown failure. Error code: " + resultCode;
            }

            return _description;
        }
    }
}
