/*
 * Collects static helpers the agent setup uses to inspect the local Windows machine and its
 * network: current identity and admin role, host and domain names, DNS lookups, path splitting,
 * package lookup in a source folder, installed .NET Framework versions and whether a URL is
 * reachable. The methods share no state except the backslash separator used by the path helpers.
 * Almost all of them catch every exception and return a neutral value instead, such as an empty
 * string, false, "localhost" or an empty list, so callers test the result rather than catching.
 * FindWindowsPackage and ValidateSourceFiles report problems as a message that is empty on
 * success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using System.IO;
using Microsoft.Win32;
using System.Net;

namespace AgentSetup
{
    class SystemInfo
    {
        /// <summary>
        /// Backslash used by the path helpers below; forward slashes in their input are converted
        /// to it before splitting.
        /// </summary>
        private static string dirSeparator = @"\";

        /// <summary>
        /// the Name of the current user under which the program is running
        /// </summary>
        internal static string GetCurrentUserName()
        {
            string currentUserName = string.Empty;
            try
            {
                currentUserName = WindowsIdentity.GetCurrent().Name.Split('\\')[1];
            }
            catch { }
            return currentUserName;
        }

        /// <summary>
        /// Returns 'Domain' name under which program is running
        /// </summary>
        internal static string GetCurrentDomainName()
        {
            string domain = string.Empty;
            try
            {
                // Index 0 is the part before the first backslash, e.g. "CORP" from "CORP\alice";
                // for a name with no backslash it is the whole name.
                domain = WindowsIdentity.GetCurrent().Name.Split('\\')[0];
            }
            catch { }
            return domain;
        }

        internal static string GetCurrentIdentityName()
        {
            string user = string.Empty;
            try
            {
                user = WindowsIdentity.GetCurrent().Name;
            }
            catch { }
            return user;
        }

        internal static string GetFullyQualifiedHostName()
        {          
            string domainName = string.Empty;
            try
            {
                domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            }
            catch { }

            // Falls back to "localhost" only if Dns.GetHostName throws; a missing domain just
            // leaves the bare host name.
            string dnsName = "localhost";
            try
            {
                dnsName = Dns.GetHostName();

                if (!string.IsNullOrEmpty(domainName))
                {
                    // Appends the domain unless the host already ends with it, compared
                    // case-insensitively: host "pc01" and domain "corp.local" give
                    // "pc01.corp.local", while "PC01.CORP.LOCAL" stays as it is.
                    if (!dnsName.ToLowerInvariant().EndsWith("." + domainName.ToLowerInvariant()))
                    {
                        dnsName = dnsName + "." + domainName;
                    }
                }

            }
            catch { }

            return dnsName;
        }

        internal static string GetDomainName()
        {           
            string domainName = string.Empty;
            try
            {
                domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            }
            catch { }
            return domainName;
        }

        internal static string GetHostName()
        {          
            string hostName = "localhost";
            try
            {
                hostName = Dns.GetHostName();
            }
            catch { }

            return hostName;
        }

        internal static string GetMachineName()
        {
            string machineName = string.Empty;
            try
            {
                // Environment.MachineName is the NetBIOS name, which can differ from the DNS host
                // name returned by GetHostName.
                machineName = Environment.MachineName;
            }
            catch { }
            return machineName;
        }

        /// <summary>
        /// To Get the Fully Qualified Domain Name
        /// </summary>
        internal static string ResolveHostName(string netBiosName)
        {
            string fullyQualifiedName = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(netBiosName))
                {
                    // Uses HostName of the DNS entry. An unresolvable name throws and yields an
                    // empty string, as does a null or empty input.
                    fullyQualifiedName = Dns.GetHostEntry(netBiosName).HostName;
                }
            }
            catch { }
            return fullyQualifiedName;
        }

        internal static bool TryResolveDomainHost(string host, out string dnsName)
        {
            bool containDNSNotation = false;
            dnsName = string.Empty;

            try
            {
                string name = ResolveHostName(host);

                if (!string.IsNullOrEmpty(name))
                {
                    // A dot is the only test for a DNS-style name: "pc01.corp.local" succeeds,
                    // while a lookup that returns just "pc01" gives false and leaves dnsName
                    // empty.
                    if (name.Contains('.'))
                    {
                        dnsName = name;
                        containDNSNotation = true;
                    }
                }
            }
            catch { }

            return containDNSNotation;
        }

        /// <summary>
        /// To Retrieves IP Address from netbios name
        /// </summary>
        internal static string GetIPv4Address(string netBiosName)
        {
            string ipAddress = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(netBiosName))
                {
                    // Takes the first IPv4 address in the order DNS returns them and skips IPv6
                    // entries; a host with only IPv6 addresses gives an empty string.
                    IPAddress[] ips = Dns.GetHostEntry(netBiosName).AddressList;
                    foreach (var ip in ips)
                    {
                        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            ipAddress = ip.ToString();
                            break;
                        }
                    }                    
                }

            }
            catch { }

            return ipAddress;
        }

        internal static bool IsVersionString(string version)
        {
            try
            {
                if (!string.IsNullOrEmpty(version))
                {              
                    // Needs at least one dot, and every dot-separated part must parse as an int:
                    // "4.7.2" is true. "10" is false because it has no dot, and "4..2" is false
                    // because it has an empty part.
                    if (version.Contains("."))
                    {
                        int number;
                        return version.Split('.').All(part => int.TryParse(part, out number));
                    }
                }
            }
            catch { }

            return false;
        }

        internal static string GetSessionId()
        {
            string sessionId = string.Empty;
            try
            {
                // Windows session of this process, as a decimal string.
                sessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId.ToString();
            }
            catch { }
            return sessionId;
        }
        
        internal static bool IsAdministrator()
        {
            try
            {
                // Any exception, such as a failure to read the current identity, is treated as not
                // an administrator.
                var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());

                if (principal.IsInRole(WindowsBuiltInRole.Administrator))
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// To check for x64 machine
        /// </summary>
        internal static bool HasProgramFilesX86()
        {
            try
            {
                // Looks only at this fixed path on drive C:, so a Windows install on another drive
                // gives false.
                if (Directory.Exists(@"C:\Program Files (x86)\"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Is valid Network path i.e. \\machine\folder1\folder2
        /// </summary>
        internal static bool HasTwoPathSegments(string networkPath)
        {
            try
            {
                if (!string.IsNullOrEmpty(networkPath))
                {
                    // After slashes are normalized and the string is split with empty entries
                    // removed, "\\server\share" gives {"server","share"}. At least two non-empty
                    // segments give true; "\\server" alone gives false.
                    networkPath = networkPath.Replace("/", dirSeparator).Trim();
                    string[] paths = networkPath.Split(new string[] { dirSeparator }, StringSplitOptions.RemoveEmptyEntries);

                    if (paths != null && paths.Length>=2)
                    {
                        return true;
                    }                   
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// The host name
        /// </summary>
        internal static string GetFirstPathSegment (string networkPath)
        {
            string hostName = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(networkPath))
                {
                    networkPath = networkPath.Replace("/", dirSeparator).Trim();
                    // First non-empty segment, e.g. "server" from "//server/share/dir". A string
                    // made only of separators makes First() throw, which is caught and gives an
                    // empty string.
                    hostName = networkPath.Split(new string[] { dirSeparator }, StringSplitOptions.RemoveEmptyEntries).First();                   
                }
            }
            catch { }

            return hostName;
        }

        internal static string GetLastPathSegment(string networkPath)
        {
            string folderPath = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(networkPath))
                {
                    networkPath = networkPath.Replace("/", dirSeparator).Trim();
                    // Last non-empty segment, so a trailing separator is ignored:
                    // "\\server\share\" gives "share".
                    folderPath = networkPath.Split(new string[] { dirSeparator }, StringSplitOptions.RemoveEmptyEntries).Last();

                }
            }
            catch { }

            return folderPath;

        }

        internal static string CombinePath(string joinTo, string joinWith)
        {
            string joinedValue = string.Empty;
            try
            {
                // Joins with exactly one added backslash and trims neither part, e.g. ("\\srv",
                // "share") gives "\\srv\share"; a null in either argument gives an empty string.
                if (joinTo != null)
                {
                    if (joinWith != null)
                    {
                        joinedValue = joinTo + dirSeparator + joinWith;
                    }
                }
            }
            catch { }

            return joinedValue;
        }

        internal static bool IsDomainMatchingCurrent(string hostname)
        {
            bool isMatch = false;
            try
            {
                //validating if full dns is provided e.g. machine.com

                if (!string.IsNullOrEmpty(hostname))
                {
                    if (hostname.Contains('.'))
                    {

                        string domainName = GetDomainName();
                        // Everything after the first dot is taken as the host's domain:
                        // "pc01.corp.local" gives "corp.local", which must equal the machine's own
                        // domain ignoring case. A name without a dot, or a machine with no domain,
                        // gives false.
                        string hostDomainName = hostname.Substring(hostname.IndexOf('.') + 1);

                        if (!string.IsNullOrEmpty(domainName))
                        {
                            if (!string.IsNullOrEmpty(hostDomainName))
                            {
                                if (domainName.ToLower().Equals(hostDomainName.ToLower()))
                                {
                                    isMatch = true;
                                }
                            }
                        }
                    }
                }

            }
            catch { }

            return isMatch;
        }

        
        /// <summary>
        /// To improve SSL/TLS security
        /// </summary>
        internal static void EnableTls12()
        {
            try
            {
                // Adds TLS 1.2 to whatever protocols are already enabled and clears SSL 3.
                // ServicePointManager is a process-wide setting, so it must be called before the
                // connections it should apply to.
                ServicePointManager.SecurityProtocol = (ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls12) & ~SecurityProtocolType.Ssl3;
            }
            catch { }
        }

        internal static bool IsUrlReachable(string url, int timeOutInSecs = 30)
        {
            try
            {
                var client = new System.Net.Http.HttpClient();
                // The TimeSpan(days, hours, minutes, seconds, milliseconds) overload puts
                // timeOutInSecs in the seconds slot, so the default is 30 seconds.
                client.Timeout = new TimeSpan(0, 0, 0, timeOutInSecs, 0);

                // Blocks on .Result until a response arrives or the timeout expires. A timeout,
                // DNS failure or other error surfaces as an exception and gives false.
                var result = client.GetAsync(url).Result;

                if (result != null)
                {
                    // 401 Unauthorized also counts as reachable, since the server answered; any
                    // other status, such as 404 or 500, gives false.
                    if ((result.StatusCode == System.Net.HttpStatusCode.OK) || ((result.StatusCode == System.Net.HttpStatusCode.Unauthorized)))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static bool IsIPv4Address(string ip)
        {
            bool isValid = false;
            try
            {
                string pattern = @"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$";
                Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);

                if (!string.IsNullOrEmpty(ip))
                {
                    if (regex.IsMatch(ip))
                    {
                        isValid = true;
                    }
                }

            }
            catch { }
            return isValid;
        }
        

        internal static string GetAdminSharePath(string hostName)
        {
            // Builds the UNC path of the host's Admin$ share, e.g. "srv01" gives "\\srv01\Admin$";
            // the host name is not checked.
            return @"\\" + hostName + @"\Admin$";
        }

        internal static string FindWindowsPackage(string sourceLocation, string downloadType, out string fileName)
        {
            string statusMessage = string.Empty;
            fileName = string.Empty;

            try
            {
                if (Directory.Exists(sourceLocation))
                {
                    // Only files whose names start with "Windows_" are considered, in the order
                    // the file system enumerates them.
                    List<string> filesDirectory = new List<string>(Directory.EnumerateFiles(sourceLocation, "Windows_*"));

                    if (filesDirectory != null)
                    {
                        if (filesDirectory.Count > 0)
                        {
                            foreach (var file in filesDirectory)
                            {
                                string fileNameTemp = Path.GetFileName(file);

                                if (!string.IsNullOrEmpty(fileNameTemp))
                                {
                                    if (fileNameTemp.ToLower().EndsWith(".zip"))
                                    {
                                        // With downloadType "x64" it takes the first .zip whose
                                        // name contains "_x64"; with "x86" it takes the first .zip
                                        // without it. Both tests ignore case, so
                                        // "Windows_Agent_x64.zip" is picked for x64 and
                                        // "Windows_Agent.zip" for x86. Any other downloadType
                                        // leaves fileName empty.
                                        if (downloadType.ToLower().Equals("x64"))
                                        {
                                            if (fileNameTemp.ToLower().Contains("_x64"))
                                            {
                                                fileName = fileNameTemp;
                                                break;
                                            }
                                        }

                                        if (downloadType.ToLower().Equals("x86"))
                                        {
                                            if (!fileNameTemp.ToLower().Contains("_x64"))
                                            {
                                                fileName = fileNameTemp;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception exp)
            {
                // The return value only ever carries an exception message. A missing folder or no
                // matching file returns an empty message with an empty fileName, so callers must
                // check fileName too.
                statusMessage = exp.Message;
            }
            return statusMessage;
        }

        internal static string ValidateSourceFiles(string sourceLocation, List<string> fileNameList)
        {
            // An empty return means the folder and every listed file exist.
            string statusMessage = string.Empty;

            try
            {
                if (Directory.Exists(sourceLocation))
                {
                    List<string> filesNotAvailable = new List<string>();

                    // Each name is joined to the folder with a backslash and tested for existence.
                    // Missing names are collected so that one message lists them all, e.g. "Source
                    // files a.zip,b.ini not available in D:\src location."
                    foreach (var file in fileNameList)
                    {
                        if (!File.Exists(sourceLocation + "\\" + file))
                        {
                            filesNotAvailable.Add(file);
                        }
                    }

                    if (filesNotAvailable.Count > 0)
                    {
                        statusMessage = "Source files " + string.Join(",", filesNotAvailable) + " not available in " + sourceLocation + " location.";
                    }
                }
                else
                {
                    statusMessage = "Source folder '" + sourceLocation + "' not available.";
                }

            }
            catch (Exception exp)
            {
                statusMessage = exp.Message;
            }
            return statusMessage;
        }

        internal static List<string> GetInstalledDotNetVersions()
        {
            List<string> _frameworkVersions = new List<string>();

            try
            {
                // Only subkeys of this key whose names start with "v" are read.
                const string subkey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\";

                using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(subkey))
                {
                    if (ndpKey == null)
                    {
                        // A machine without the NDP key yields an empty list; any exception during
                        // the walk returns whatever was collected so far.
                        return _frameworkVersions;
                    }

                    foreach (string versionKeyName in ndpKey.GetSubKeyNames())
                    {
                        if (!string.IsNullOrEmpty(versionKeyName))
                        {
                            if (versionKeyName.StartsWith("v"))
                            {
                                RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName);

                                if (versionKey != null)
                                {
                                    // A version key with its own Version value contributes that
                                    // value. Otherwise each of its child keys is read and its
                                    // Version is added as found, which is an empty string when it
                                    // has none.
                                    string version = (string)versionKey.GetValue("Version", "");

                                    if (string.IsNullOrEmpty(version))
                                    {
                                        foreach (string profileKeyName in versionKey.GetSubKeyNames())
                                        {
                                            RegistryKey profileKey = versionKey.OpenSubKey(profileKeyName);

                                            if (profileKey != null)
                                            {
                                                version = (string)profileKey.GetValue("Version", "");                                               
                                                _frameworkVersions.Add(version);
                                                profileKey.Dispose();
                                            }                                        
                                        }
                                    }
                                    else {
                                        _frameworkVersions.Add(version);
                                    }
                                    versionKey.Dispose();
                                }                                
                            }
                        }                        
                    }
                }

            }
            catch
            { }

            return _frameworkVersions;
        }

        internal static bool ClearDirectory(string sourceLocation)
        {
            try
            {
                if (!Directory.Exists(sourceLocation))
                {
                    return false;
                }

                var dir = new DirectoryInfo(sourceLocation);

                // Deletes the contents but keeps the folder itself. False means the folder was
                // missing or a deletion threw, in which case earlier files may already be gone.
                foreach(var file in dir.GetFiles())
                {
                    file.Delete();
                }

                foreach (var subDir in dir.GetDirectories())
                {
                    subDir.Delete(true);
                }

                return true;
            }
            catch{

                return false;
            }
        }

    }
}
