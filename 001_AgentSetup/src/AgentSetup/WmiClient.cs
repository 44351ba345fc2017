using System;
using System.Collections.Generic;
using System.Security;
using System.IO;
using System.Management; // Needs reference to System.Management dll

namespace AgentSetup
{ 
    /// <summary>
    /// To manage WMI Calls.
    /// </summary>
    class WmiClient
    {
        //Default Constructor.
        private WmiClient()
        {
        }

        /// <summary>
        /// To initial WMI Class with Username & Password
        /// </summary>
        /// <param name="server">Remote server to which WMI Connection needs to be established.</param>
        /// <param name="domain">Domain of Username, given for remote WMI connection</param>
        /// <param name="userName">Username to connect to remote WMI Connection.</param>
        /// <param name="password">Password of Username</param>
        internal WmiClient(string server, string domain, string userName, string password)
        {
            this.server = server;
            this.domain = domain;
            this.userName = userName;
            this.password = password;

            // The scope always targets the root\cimv2 namespace on the named server; no connection
            // is made until Connect is called.
            scopePath = "\\\\" + server + "\\root\\cimv2";
        }

        /// <summary>
        /// Set only when the retry with default credentials succeeds, so callers can tell the given
        /// account was not the one used.
        /// </summary>
        bool usedLocalFallback = false;
        /// <summary>
        /// To get whether the connection was made with default credentials because the server is local.
        /// </summary>
        internal bool UsedLocalFallback
        {
            get
            {
                return usedLocalFallback;
            }
        }

        ManagementScope scope; //ManagementScope Object, Initiated to connect to server.
        string server = string.Empty; //Remote server to which WMI Connection needs to be established.
        string domain = string.Empty; //Domain of Username, given for remote WMI connection
        string userName = string.Empty; //Username to connect to remote WMI Connection.
        string password = string.Empty;    // Password of given username.
        string scopePath = string.Empty; //WMI Scope String.
        int timeoutSeconds = 30;   // WMI Connection Timeout.

        /// <summary>
        /// To connect to the given server using the given username and password.
        /// Should be called before all other wmi calls.
        /// </summary>
        /// <returns>Error, if WMI connection is not established.</returns>
        internal string Connect()
        {
            string error = string.Empty;
            ConnectionOptions options = new ConnectionOptions();
            try
            {
                //Creating scope with run as user credentials.
                string fullUserName;
                if (!string.IsNullOrEmpty(domain))
                    fullUserName = string.Format("{0}\\{1}", domain, userName);
                else
                    fullUserName = userName;
                options.Username = fullUserName;
                options.Password = password;
                // Impersonate and enabled privileges are needed for the remote
                // Win32_Process.Create and service control calls made later.
                options.Impersonation = ImpersonationLevel.Impersonate;
                options.EnablePrivileges = true;
                // With the default of 30, a connect that gets no answer gives up after 30 seconds
                // instead of waiting indefinitely.
                options.Timeout = new TimeSpan(0, 0, timeoutSeconds);

                scope = new ManagementScope(scopePath, options);
                scope.Connect();
            }
            catch (ManagementException managementEx)
            {
                if (null != managementEx.Message)
                {
                    //'We need this check to verify if the connect is failing for local server with the run as credentials parameter.
                    if (managementEx.Message.ToLower().Contains("user credentials cannot be used for local connections"))
                    {
                        //So that we make the WMI call with the connection options as default.
                        try
                        {
                            // The fresh options drop the user name, password, impersonation and
                            // privilege settings; only the timeout is carried over.
                            options = new ConnectionOptions();
                            options.Timeout = new TimeSpan(0, 0, timeoutSeconds);

                            scope = new ManagementScope(scopePath, options);
                            scope.Connect();
                            usedLocalFallback = true;
                        }
                        catch (Exception fallbackEx)
                        {
                            error = fallbackEx.Message;
                        }
                    }
                    else
                        error = managementEx.Message;
                }
                else
                    error = managementEx.Message;
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            // The final state of the scope decides the result, so an error text recorded along the
            // way is cleared if a connection exists after all.
            if (null != scope && scope.IsConnected)
                error = string.Empty;
            else
                error = string.IsNullOrEmpty(error) ? "WMI Connection Failed." : error;
            return error;
        }

        /// <summary>
        /// To get all the services with matching criteria.
        /// </summary>
        /// <param name="serviceName">Service name to match.</param>
        /// <returns>ManagementObjectCollection, WHERE service name is equal to given service name.</returns>
        private ManagementObjectCollection QueryServices(string serviceName)
        {
            ManagementObjectCollection result = null;
            try
            {
                // Before Connect has set the scope, each query returns null rather than throwing,
                // and callers treat null as no results.
                if (null != scope)
                {
                    //Querying
                    string escapedName = (serviceName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                    SelectQuery query = new SelectQuery("select * from Win32_Service where name = '" + escapedName + "'");
                    using (var searcher = new ManagementObjectSearcher(scope, query))
                    {
                        // The collection is returned after the searcher is disposed; results are
                        // read only by the caller.
                        result = searcher.Get();
                    }
                }
            }
            catch
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// To get processor information from Remote Server.
        /// </summary>
        /// <returns>ManagementObjectCollection</returns>
        private ManagementObjectCollection QueryProcessors()
        {
            ManagementObjectCollection result = null;
            try
            {
                if (null != scope)
                {
                    //Querying
                    SelectQuery query = new SelectQuery("SELECT * FROM Win32_Processor");
                    using (var searcher = new ManagementObjectSearcher(scope, query))
                    {
                        result = searcher.Get();
                    }
                }
            }
            catch
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// To get Windows_Share information from Remote Server.
        /// </summary>
        /// <returns>ManagementObjectCollection</returns>
        private ManagementObjectCollection QueryShares()
        {
            ManagementObjectCollection result = null;
            try
            {
                if (null != scope)
                {
                    //Querying
                    SelectQuery query = new SelectQuery("SELECT * FROM win32_share");
                    using (var searcher = new ManagementObjectSearcher(scope, query))
                    {
                        result = searcher.Get();
                    }
                }
            }
            catch
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// To get Operating System information from Remote Server.
        /// </summary>
        /// <returns>ManagementObjectCollection</returns>
        private ManagementObjectCollection QueryOperatingSystems()
        {
            ManagementObjectCollection result = null;
            try
            {
                if (null != scope)
                {
                    //Querying
                    SelectQuery query = new SelectQuery("SELECT * FROM Win32_OperatingSystem");
                    using (var searcher = new ManagementObjectSearcher(scope, query))
                    {
                        result = searcher.Get();
                    }
                }
            }
            catch
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// To get process by ProcessId.
        /// </summary>
        /// <param name="processId">Process Id to get the ManagementObject</param>
        /// <returns>ManagementObjectCollection, WHERE Processid</returns>
        private ManagementObjectCollection QueryProcesses(int processId)
        {
            ManagementObjectCollection result = null;
            try
            {
                if (null != scope)
                {
                    //Querying
                    SelectQuery query = new SelectQuery("SELECT * FROM Win32_Process Where ProcessId = " + processId);
                    using (var searcher = new ManagementObjectSearcher(scope, query))
                    {
                        result = searcher.Get();
                    }
                }
            }
            catch
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// To get all Windows Shares.
        /// </summary>
        /// <param name="shares">'Name', 'Path' keys will be available.</param>
        /// <returns>Error, if all the Windows shares cannot be fetched.</returns>
        internal string GetSharePaths(out Dictionary<string, string> shares)
        {
            string error = string.Empty;
            // The dictionary is keyed by share name; a duplicate name would throw from Add and be
            // returned as the error, leaving the shares read so far.
            shares = new Dictionary<string, string>();
            try
            {
                ManagementObjectCollection collection = QueryShares();
                if (null != collection)
                {
                    if (collection.Count > 0)
                    {
                        foreach (ManagementObject item in collection)
                        {
                            string name = Convert.ToString(item["Name"]);
                            string path = Convert.ToString(item["Path"]);
                            shares.Add(name, path);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return error;
        }

        /// <summary>
        /// To fetch Processor architecture.
        /// </summary>
        /// <param name="architecture">Returns 'x64', 'x86', 'Unknown'</param>
        /// <returns>Error, if any error occurs while fetching processor information.</returns>
        internal string GetOsArchitecture(out string architecture)
        {
            string error = string.Empty;
            // Stays "Unknown" on an empty result, on a query error, or when no processor reports
            // AddressWidth.
            architecture = "Unknown";
            try
            {
                ManagementObjectCollection collection = QueryProcessors();

                if (null != collection)
                {
                    if (collection.Count > 0)
                    {
                        foreach (ManagementObject item in collection)
                        {
                            // Only the first processor that reports AddressWidth is used; every
                            // value other than 64, such as 32, maps to x86.
                            if (null != item["AddressWidth"])
                            {
                                if (Convert.ToString(item["AddressWidth"]) == "64")
                                    architecture = "x64";
                                else
                                    architecture = "x86";
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return error;
        }

        /// <summary>
        /// To get Windows Operating System.
        /// </summary>
        /// <param name="caption">Operating System caption.</param>
        /// <returns>Error, if any error occurs while fetching operating system information.</returns>
        internal string GetOsCaption(out string caption)
        {
            string error = string.Empty;
            caption = "Unknown";
            try
            {
                ManagementObjectCollection collection = QueryOperatingSystems();

                if (null != collection)
                {
                    if (collection.Count > 0)
                    {
                        foreach (ManagementObject item in collection)
                        {
                            // The first operating system entry with a caption wins.
                            if (null != item["Caption"])
                            {
                                caption = Convert.ToString(item["Caption"]);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return error;
        }

        /// <summary>
        /// To start a process using Win32_Process.Create()
        /// </summary>
        /// <param name="commandLine">Command Line to start the executable.(Nearly behaves like WIN + R)</param>
        /// <param name="processId">Returns started ProcessId</param>
        /// <returns>Error, if the process cannot be started.</returns>
        internal string StartProcess(string commandLine, out int processId)
        {
            string error = string.Empty;
            // Remains -1 unless Create reports success, so callers can test it without reading the
            // error.
            processId = -1;
            try
            {
                if (null != scope)
                {
                    ManagementPath path = new ManagementPath("Win32_Process");
                    ObjectGetOptions getOptions = new ObjectGetOptions();
                    using (ManagementClass processClass = new ManagementClass(scope, path, getOptions))
                    {
                        ManagementBaseObject inParams = processClass.GetMethodParameters("Create");
                        // The working directory is taken from the executable's path: the quoted
                        // part of the command line, else the whole line, so "C:\Agent\setup.exe /q"
                        // gives "C:\Agent"; unquoted arguments containing a backslash change that.
                        inParams["CurrentDirectory"] = Path.GetDirectoryName(commandLine.StartsWith("\"") ? commandLine.Split('"')[1] : commandLine);
                        inParams["CommandLine"] = commandLine;

                        using (ManagementBaseObject outParams = processClass.InvokeMethod("Create", inParams, null))
                        {
                            // The return value is read through a string so that any numeric type
                            // WMI hands back converts to int.
                            int returnValue = Convert.ToInt32(Convert.ToString(outParams["returnValue"]));
                            switch (returnValue)
                            {
                                // 0 is success; the other codes are turned into exceptions so the
                                // single catch below reports them as the error text.
                                case 0:
                                    if (returnValue == 0)
                                    {
                                        processId = Convert.ToInt32(outParams["processId"]);
                                    }
                                    break;
                                case 2:
                                    throw new SecurityException("Access denied.");
                                case 3:
                                    throw new SecurityException("Insufficient privilege.");
                                case 8:
                                    throw new Exception("Unknown failure.");
                                case 9:
                                    throw new Exception("Path not found " + commandLine);
                                case 21:
                                    throw new Exception("Invalid parameter.");
                                default:
                                    throw new Exception("Unknown failure. Error code: " + returnValue);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return error;
        }

        /// <summary>
        /// To check whether the process is present with given ProcessId.
        /// </summary>
        /// <param name="processId">ProcessId to check the process availability.</param>
        /// <returns>true, if the process is available.</returns>
        internal bool ProcessExists(int processId)
        {
            bool exists = false;
            try
            {
                ManagementObjectCollection collection = QueryProcesses(processId);
                if (null != collection)
                {
                    if (collection.Count > 0)
                    {
                        exists = true;
                    }
                }
            }
            catch
            { }
            return exists;
        }

        /// <summary>
        /// To check whether the service name is present.
        /// </summary>
        /// <param name="serviceName">Service name to check.</param>
        /// <returns>true, if the service is available.</returns>
        internal bool ServiceExists(string serviceName)
        {
            bool exists = false;
            try
            {
                // Any query failure reads as the service being absent.
                ManagementObjectCollection collection = QueryServices(serviceName);
                if (null != collection)
                {
                    if (collection.Count > 0)
                    {
                        exists = true;
                    }
                }
            }
            catch
            { }
            return exists;
        }

        /// <summary>
        /// To get the service status by a given service name.
        /// </summary>
        /// <param name="serviceName">Service name to get the status.</param>
        /// <param name="state">Service status, if error is not present.</param>
        /// <returns>Error, if service status not available.</returns>
        internal string GetServiceState(string serviceName, out string state)
        {
            string error = string.Empty;
            // Stays "Unknown" when no service matches; with several matches the last non-null
            // state is kept.
            state = "Unknown";
            try
            {
                ManagementObjectCollection collection = QueryServices(serviceName);
                if (null != collection)
                {
                    if (collection.Count > 0)
                    {
                        foreach (ManagementObject item in collection)
                        {
                            if (item["State"] != null)
                            {
                                state = item["State"].ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return error;
        }

        /// <summary>
        /// To start a service with given service name using WMI.
        /// </summary>
        /// <param name="serviceName">Service name to start.</param>
        /// <returns>Error, if service cannot be started, else string.Empty.</returns>
        internal string StartService(string serviceName)
        {
            string error = string.Empty;
            try
            {
                ManagementObjectCollection collection = QueryServices(serviceName);
                if (null != collection)
                {
                    if (collection.Count > 0)
                    {
                        foreach (ManagementObject item in collection)
                        {
                            // StartService is called only on a service whose Started flag is
                            // false, so a running service is left as it is and no error results.
                            if (null != item["started"])
                            {
                                if (item["started"].Equals(false))
                                {
                                    // A non-zero WMI return code, e.g. for a disabled service, is
                                    // turned into an exception so the catch reports it as the error.
                                    object startResult = item.InvokeMethod("StartService", null);
                                    if (Convert.ToInt32(startResult) != 0)
                                    {
                                        throw new Exception("Service start failed. Error code: " + startResult);
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return error;
        }

        /// <summary>
        /// To stop the service running with the given service name.
        /// </summary>
        /// <param name="serviceName">Service name to Stop.</param>
        /// <returns>Error, if service stop fails, else string.Empty.</returns>
        internal string StopService(string serviceName)
        {
            string error = string.Empty;
            try
            {
                ManagementObjectCollection collection = QueryServices(serviceName);
                if (null != collection)
                {
                    if (collection.Count > 0)
                    {
                        foreach (ManagementObject item in collection)
                        {
                            if (null != item["started"])
                            {
                                // StopService is called only when Started is true; a stopped
                                // service is left alone without error.
                                if (item["started"].Equals(true))
                                {
                                    // A non-zero return code is reported as the error too; the
                                    // call does not wait for the service to reach Stopped.
                                    object stopResult = item.InvokeMethod("StopService", null);
                                    if (Convert.ToInt32(stopResult) != 0)
                                    {
                                        throw new Exception("Service stop failed. Error code: " + stopResult);
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return error;
        }
    }
}
