/*
 * Runs the prerequisite checks and file copy for installing the agent on a remote host, each check
 * returning an AgentPrerequisiteStatus whose Status, Error and Info fields report the outcome
 * instead of throwing. The credentials given to the constructor feed every WMI connection, share
 * connection and impersonation the class makes. Network checks use DNS, ping or a TCP connect,
 * while remote system checks open a fresh WmiClient per call and treat an empty error string as
 * success. Share access and file copying first try a direct share connection and then fall back to
 * impersonating the same user, always undoing both in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.IO;
using System.IO.Compression;
using zenroTia.Agent.Installer;

namespace AgentSetup
{
    class PrerequisiteChecker
    {
        /// <summary>
        /// Domain, user and password used for every remote connection; they stay empty when the
        /// parameterless constructor is used.
        /// </summary>
        private string domain = string.Empty;
        private string userName = string.Empty;
        private string password = string.Empty;

        /// <summary>
        /// Set only by CheckAgentBitness, and only after the remote OS architecture was read and
        /// was not "unknown".
        /// </summary>
        private string remoteOsArchitecture = string.Empty;

        private PrerequisiteChecker()
        {

        }

        internal PrerequisiteChecker(string domain, string userName, string password)
        {
            this.domain = domain;
            this.userName = userName;
            this.password = password;
        }

        /// <summary>
        /// Succeeds only when the resolver reports success and also returns non-empty text, which
        /// is passed back in Info; a resolver that succeeds with empty text still counts as a
        /// failed lookup.
        /// </summary>
        internal AgentPrerequisiteStatus CheckDnsLookup(string hostName)
        {
            AgentPrerequisiteStatus status = new AgentPrerequisiteStatus();
            try
            {
                string info = string.Empty;
                if (SystemInfo.TryResolveDomainHost(hostName, out info))
                {
                    if (!string.IsNullOrEmpty(info))
                    {
                        status.Status = true;
                        status.Info = info;
                    }
                    else
                    {
                        status.Error = "DNS lookup failed.";
                    }
                }
                else
                {
                    status.Error = "DNS lookup failed.";
                }
            }
            catch (Exception ex)
            {
                status.Error = "DNS lookup failed. \n" + ex.Message;
            }
            return status;
        }

        internal AgentPrerequisiteStatus CheckPingReachable(string hostName)
        {
            AgentPrerequisiteStatus status = new AgentPrerequisiteStatus();

            try
            {
                System.Net.NetworkInformation.Ping pingSender = new System.Net.NetworkInformation.Ping();
                // Timeout in milliseconds, so an unreachable host blocks this call for up to five
                // seconds.
                int timeout = 5000;
                System.Net.NetworkInformation.PingReply reply = pingSender.Send(hostName, timeout);
                pingSender.Dispose();

                if (reply != null)
                {
                    if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                    {
                        // The TTL test accepts values from 65 to 128 as a Windows host, so a reply
                        // TTL of 128 passes and 64 fails with the Windows-only message.
                        if (reply.Options != null)
                        {
                            int ttl = reply.Options.Ttl;
                            if (ttl > 64 && ttl <= 128)
                            {
                                status.Status = true;
                            }
                            else
                            {
                                status.Error = "Only Windows servers are supported for agent installation.";
                            }
                        }
                        else
                        {
                            // With no options in the reply there is no TTL to test, so any
                            // successful ping is accepted.
                            status.Status = true;
                        }
                    }
                    else
                    {
                        status.Error = reply.Status.ToString();
                    }
                }
                else
                {
                    status.Error = reply.Status.ToString();
                }

            }
            catch (Exception Ex)
            {
                status.Error = Ex.Message;
            }
            return status;
        }

        /// <summary>
        /// Opening the TcpClient with host and port connects at once, so a closed port or
        /// unreachable host throws and its message becomes Error.
        /// </summary>
        internal AgentPrerequisiteStatus CheckTcpWindowsHost(string hostName, int port)
        {
            AgentPrerequisiteStatus status = new AgentPrerequisiteStatus();
            string notWindowsMessage = "Only Windows computers/hosts are supported for agent installation.";

            try
            {
                using (System.Net.Sockets.TcpClient testTcpClient = new System.Net.Sockets.TcpClient(hostName, port))
                {
                    if (testTcpClient.Client != null)
                    {
                        int ttl = testTcpClient.Client.Ttl;
                        // Same TTL window as the ping check: 65 through 128 pass, anything else is
                        // reported as not Windows.
                        if (ttl > 64 && ttl <= 128)
                        {
                            status.Status = true;
                        }
                        else
                        {
                            status.Error = notWindowsMessage;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                status.Error = ex.Message;
            }
            return status;
        }

        /// <summary>
        /// Tries to map the admin share with the stored credentials; if that fails it impersonates
        /// the same user and checks whether the share path is visible. Success on the fallback
        /// clears the earlier connection error, otherwise that error is returned.
        /// </summary>
        internal AgentPrerequisiteStatus CheckNetworkShareAccess(string hostName)
        {
            AgentPrerequisiteStatus status = new AgentPrerequisiteStatus();

            NetworkShare networkShare = null;
            UserImpersonation impersonation = null;
            try
            {
                string adminSharedpath = SystemInfo.GetAdminSharePath(hostName);
                networkShare = new NetworkShare(adminSharedpath, domain, userName, password);
                string connErr = networkShare.Connect();
                if (string.IsNullOrEmpty(connErr))
                {
                    status.Status = true;
                }
                else
                {
                    status.Error = connErr;

                    impersonation = new UserImpersonation();
                    string impersonationError = impersonation.ImpersonateUser(domain, userName, password);

                    if (string.IsNullOrEmpty(impersonationError)) // When Impersonation succeeded
                    {
                        // Directory.Exists runs under the impersonated identity here, so it tests
                        // that user's access to the share path.
                        if (Directory.Exists(adminSharedpath))
                        {
                            status.Status = true;
                            status.Error = string.Empty;
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                status.Error = Ex.Message;
            }
            finally
            {
                // Cleanup runs on success, failure and exception alike, so a connected share or an
                // active impersonation never outlives the call.
                if (networkShare != null)
                {
                    networkShare.Disconnect();
                    networkShare.Dispose();
                }

                if (impersonation != null)
                {
                    impersonation.RevertImpersonation(); // End impersonation
                    impersonation.ReleaseResources();
                }
            }
            return status;
        }

        /// <summary>
        /// Only proves a WMI connection can be opened with the stored credentials; no query is
        /// made.
        /// </summary>
        internal AgentPrerequisiteStatus CheckRemoteConnection(string hostName)
        {
            AgentPrerequisiteStatus status = new AgentPrerequisiteStatus();
            try
            {
                WmiClient wmiClient = new WmiClient(hostName, domain, userName, password);
                string connErr = wmiClient.Connect();

                if (string.IsNullOrEmpty(connErr))
                {
                    status.Status = true;
                }
                else
                {
                    status.Error = connErr;
                }
            }
            catch(Exception Ex)
            {
                status.Error = Ex.Message;
            }
            return status;
        }

        /// <summary>
        /// When the service is missing, Status is false but Error stays empty, which lets callers
        /// tell "not installed" apart from a connection failure.
        /// </summary>
        internal AgentPrerequisiteStatus CheckRemoteSystemMatch(string hostName, string serviceName)
        {
            AgentPrerequisiteStatus status = new AgentPrerequisiteStatus();
            try
            {
                WmiClient wmiClient = new WmiClient(hostName, domain, userName, password);
                string connErr = wmiClient.Connect();

                if (string.IsNullOrEmpty(connErr))
                {
                    if (wmiClient.ServiceExists(serviceName))
                    {
                        status.Status = true;
                    }
                    else
                    {
                        status.Status = false;
                    }
                }
                else
                {
                    status.Error = connErr;
                }
            }
            catch (Exception Ex)
            {
                status.Error = Ex.Message;
            }
            return status;
        }

        /// <summary>
        /// A reported architecture of "unknown" in any letter case, or a null value, is treated as
        /// a failure even though the WMI query itself returned no error.
        /// </summary>
        internal AgentPrerequisiteStatus CheckRemoteOperatingSystem(string hostName)
        {
            AgentPrerequisiteStatus status = new AgentPrerequisiteStatus();
            try
            {
                WmiClient wmiClient = new WmiClient(hostName, domain, userName, password);
                string connErr = wmiClient.Connect();

                if (string.IsNullOrEmpty(connErr))
                {
                    string osArchitecture = string.Empty;
                    string error = wmiClient.GetOsArchitecture(out osArchitecture);
                    if (string.IsNullOrEmpty(error))
                    {
                        if (osArchitecture != null && osArchitecture.ToLower() != "unknown")
                        {
                            status.Status = true;
                            status.Info = osArchitecture;
                        }
                        else
                        {
                            status.Error = "Unknown Error.";
                        }
                    }
                    else
                    {
                        status.Error = error;
                    }
                }
                else
                {
                    status.Error = connErr;
                }
            }
            catch(Exception Ex)
            {
                status.Status = false;
                status.Error = Ex.Message;
            }
            return status;
        }

        /// <summary>
        /// Works like CheckRemoteOperatingSystem but returns the OS caption in Info instead of the
        /// architecture.
        /// </summary>
        internal AgentPrerequisiteStatus CheckRemoteOperatingSystemName(string hostName)
        {
            AgentPrerequisiteStatus status = new AgentPrerequisiteStatus();

            try
            {
                WmiClient wmiClient = new WmiClient(hostName, domain, userName, password);
                string connErr = wmiClient.Connect();

                if (string.IsNullOrEmpty(connErr))
                {
                    string osCaption = string.Empty;
                    string error = wmiClient.GetOsCaption(out osCaption);
                    if (string.IsNullOrEmpty(error))
                    {
                        if (osCaption != null && osCaption.ToLower() != "unknown")
                        {
                            status.Status = true;
                            status.Info = osCaption;
                        }
                        else
                        {
                            status.Error = "Unknown Error.";
                        }
                    }
                    else
                    {
                        status.Error = error;
                    }

                }
                else
                {
                    status.Error = connErr;
                }
            }
            catch (Exception Ex)
            {
                status.Status = false;
                status.Error = Ex.Message;
            }
            return status;
        }

        /// <summary>
        /// An empty or null agent bitness is rejected before any remote connection is opened.
        /// </summary>
        internal AgentPrerequisiteStatus CheckAgentBitness(string hostName, string agentBitness)
        {
            AgentPrerequisiteStatus status = new AgentPrerequisiteStatus();

            try
            {
                if (!string.IsNullOrEmpty(agentBitness))
                {
                    WmiClient wmiClient = new WmiClient(hostName, domain, userName, password);
                    string connErr = wmiClient.Connect();

                    if (string.IsNullOrEmpty(connErr))
                    {
                        string osArchitecture = string.Empty;
                        string error = wmiClient.GetOsArchitecture(out osArchitecture);
                        if (string.IsNullOrEmpty(error))
                        {
                            if (osArchitecture != null && osArchitecture.ToLower() != "unknown")
                            {
                                remoteOsArchitecture = osArchitecture;
                                // String.Equals here is exact and case-sensitive, so the agent
                                // bitness must match the text WMI reports character for character.
                                if (agentBitness.Equals(osArchitecture))
                                {
                                    status.Status = true;
                                }
                                else
                                {
                                    status.Error = "We can't install the " + agentBitness + "-bit version of zenroTia agent on " + osArchitecture + "-bit Windows operating system.";
                                }
                            }
                            else
                            {
                                status.Error = "Unknown Error.";
                            }
                        }
                        else
                        {
                            status.Error = error;
                        }                    
                    }
                    else
                    {
                        status.Error = connErr;
                    }
                }
                else
                {
                    status.Error = "Invalid zenroTia Agent bit";
                }
            }
            catch (Exception Ex)
            {
                status.Status = false;
                status.Error = Ex.Message;
            }
            return status;
        }
        /// <summary>
        /// Falls back to C:\Windows whenever the WMI connection, the share query or anything else
        /// fails, since the catch swallows every exception.
        /// </summary>
        internal string GetAdminShareLocalPath(string hostName)
        {
            string localPath = @"C:\Windows";

            try
            {
                WmiClient wmiClient = new WmiClient(hostName, domain, userName, password);
                string error = wmiClient.Connect();
                if (string.IsNullOrEmpty(error))
                {
                    Dictionary<string, string> sharePaths = new Dictionary<string, string>();
                    string shareError = wmiClient.GetSharePaths(out sharePaths);
                    if (string.IsNullOrEmpty(shareError))
                    {
                        foreach (var kvp in sharePaths)
                        {
                            // Share names are trimmed and lower-cased before comparing, so "
                            // ADMIN$ " matches; the first entry with a non-empty path wins and the
                            // loop stops.
                            if (kvp.Key != null && kvp.Key.ToLower().Trim().Equals("admin$"))
                            {
                                if (!string.IsNullOrEmpty(kvp.Value))
                                {
                                    localPath = kvp.Value.Trim();
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return localPath;
        }

        /// <summary>
        /// Copies each listed file into a folder under the remote admin share and extracts any zip
        /// there, using the same connect-then-impersonate fallback as CheckNetworkShareAccess. A
        /// null or empty file list still yields Status true once the target folder exists.
        /// </summary>
        internal AgentPrerequisiteStatus CopyInstallerFiles(List<string> installerFiles, string hostName, string targetFolderName, bool clearExisting)
        {
            AgentPrerequisiteStatus status = new AgentPrerequisiteStatus();

            NetworkShare networkShare = null;
            UserImpersonation impersonation = null;
            bool shareAvailable = false;
            try
            {
                string adminSharedpath = SystemInfo.GetAdminSharePath(hostName);
                networkShare = new NetworkShare(adminSharedpath, domain, userName, password);
                string connErr = networkShare.Connect();
                if (string.IsNullOrEmpty(connErr))
                {
                    // Files are only touched when the share is available. If both connection
                    // attempts fail, the method returns with the connection error and Status false.
                    shareAvailable = true;
                }
                else
                {
                    status.Error = connErr;

                    impersonation = new UserImpersonation();
                    string impersonationError = impersonation.ImpersonateUser(domain, userName, password);

                    if (string.IsNullOrEmpty(impersonationError)) // When Impersonation succeeded
                    {
                        if (Directory.Exists(adminSharedpath))
                        {
                            shareAvailable = true;
                            status.Error = string.Empty;
                        }
                    }
                }

                if (shareAvailable)
                {
                    // The target is the share path plus the folder name, so folder "Agent" becomes
                    // the admin share path followed by \Agent.
                    string targetDirectory = adminSharedpath + @"\" + targetFolderName;
                    if (!Directory.Exists(targetDirectory))
                    {
                        Directory.CreateDirectory(targetDirectory);
                    }
                    else
                    {
                        // Without clearExisting, files left from an earlier run stay in place and
                        // are overwritten only where names match.
                        if (clearExisting)
                        {
                            SystemInfo.ClearDirectory(targetDirectory); // remove existing everything
                        }
                    }

                    bool copyFailed = false;
                    if (Directory.Exists(targetDirectory))
                    {
                        if (installerFiles != null)
                        {
                            if (installerFiles.Count > 0)
                            {
                                foreach (string item in installerFiles)
                                {
                                    #region Copy
                                    // The streams are closed by using, also when the copy throws.
                                    FileStream sourceStream = new FileStream(item, FileMode.Open, FileAccess.Read, FileShare.Read);

                                    // The file name is the text after the last backslash, so
                                    // C:\pkg\agent.zip gives agent.zip; a path without a backslash
                                    // is used whole.
                                    string fileName = item.Substring(item.LastIndexOf("\\") + 1);
                                    string target = targetDirectory + @"\" + fileName; // dir+ filename.exe
                                    // FileMode.Create truncates a file of the same name already in
                                    // the target folder.
                                    FileStream targetStream = new FileStream(target, FileMode.Create, FileAccess.ReadWrite, FileShare.None); // write to the file

                                    using (sourceStream)
                                    using (targetStream)
                                    {
                                        CopyStream(sourceStream, targetStream);
                                    }
                                    #endregion
                                    // The extension check is case-insensitive, and the zip is
                                    // unpacked next to the copied archive in the same target
                                    // folder.
                                    if (fileName.ToLower().EndsWith(".zip"))
                                    {
                                        // ExtractToDirectory throws if an entry already exists in
                                        // the folder, which ends the whole copy through the catch
                                        // below.
                                        ZipFile.ExtractToDirectory(target, targetDirectory);
                                    }
                                    // Missing copied files only mark the run as failed; the loop
                                    // still continues with the remaining files.
                                    if (!File.Exists(target))
                                    {
                                        copyFailed = true;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Reached only if creating the folder did not make it visible, which the
                        // catch turns into Status false with this message.
                        throw new DirectoryNotFoundException("Failed to create directory - " + targetDirectory);
                    }

                    if (!copyFailed)
                    {
                        status.Status = true;
                    }
                }
            }
            catch (Exception ex)
            {
                status.Status = false;
                status.Error = ex.Message;
            }
            finally
            {
                if (networkShare != null)
                {
                    networkShare.Disconnect();
                    networkShare.Dispose();
                }

                if (impersonation != null)
                {
                    impersonation.RevertImpersonation(); // End impersonation
                    impersonation.ReleaseResources();
                }
            }
            return status;
        }

        /// <summary>
        /// Rethrows unchanged, so a copy failure reaches the caller's catch with its original stack
        /// trace.
        /// </summary>
        private void CopyStream(FileStream source, FileStream destination)
        {
            try
            {
                source.CopyTo(destination);
            }
            catch 
            {
                throw;
            }
        }

    }
}
