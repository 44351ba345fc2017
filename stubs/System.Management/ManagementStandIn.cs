// Stand-in for the framework's System.Management (WMI), which Mono does not implement. It holds
// only the types and members that AgentSetup's WmiClient uses, and answers WmiClient's queries as
// the target Windows machine would, played by this machine: for the server H of a scope, the
// machine's Windows folder (shared as ADMIN$) is the folder /H/Admin$, and each of its services
// is a file /H/Services/<name> that holds the service's state (Running, Stopped).
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        Default,
        Anonymous,
        Identify,
        Impersonate,
        Delegate
    }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
        public bool EnablePrivileges { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    public class ObjectGetOptions
    {
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string queryString) : base(queryString)
        {
        }
    }

    public class ManagementScope
    {
        /// <summary>
        /// The options are ignored, so Username and Password are never checked here, whereas the
        /// framework's ManagementScope uses them to authenticate when it connects.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
            // \\H\root\cimv2 names the server H.
            Server = path.TrimStart('\\').Split('\\')[0];
        }

        internal string Server { get; private set; }

        /// <summary>
        /// The stand-in machine's folder, /H.
        /// </summary>
        internal string MachineFolder
        {
            get { return "/" + Server; }
        }

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            try
            {
                // Connecting here is only a DNS lookup of the server name, whereas the framework
                // opens a WMI connection to the remote machine. A lookup that throws leaves
                // IsConnected false, which leads to the exception below.
                IsConnected = Dns.GetHostAddresses(Server).Length > 0;
            }
            catch (Exception)
            {
            }

            if (!IsConnected)
            {
                throw new ManagementException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)");
            }
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get
            {
                object value;
                // A property that was never set gives null in this stub, unlike the framework,
                // which throws a ManagementException for an unknown property name.
                properties.TryGetValue(propertyName, out value);
                return value;
            }
            set
            {
                properties[propertyName] = value;
            }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        /// <summary>
        /// For a Win32_Service object: the file that holds the service's state.
        /// </summary>
        internal string StateFile { get; set; }

        /// <summary>
        /// Win32_Service's StartService and StopService: the state file is rewritten.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (StateFile != null && methodName == "StartService")
            {
                File.WriteAllText(StateFile, "Running");
            }
            else if (StateFile != null && methodName == "StopService")
            {
                File.WriteAllText(StateFile, "Stopped");
            }
            else
            {
                throw new ManagementException("Invalid method");
            }
            // Returns 0 once the state file is written, whereas the framework returns the invoked
            // method's own result.
            return 0u;
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // Gives an empty object for any method name, whereas the framework returns the named
            // method's input parameters.
            return new ManagementBaseObject();
        }

        /// <summary>
        /// Win32_Process.Create: CommandLine, the path of a script on this machine, runs with
        /// /bin/sh in CurrentDirectory. A Windows path is read with '/' for each backslash.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            if (methodName != "Create")
            {
                throw new ManagementException("Invalid method");
            }
            ManagementBaseObject outParameters = new ManagementBaseObject();
            string commandLine = Convert.ToString(inParameters["CommandLine"]).Replace('\\', '/');
            if (!File.Exists(commandLine))
            {
                outParameters["returnValue"] = 9u; // Path not found.
                return outParameters;
            }

            ProcessStartInfo startInfo = new ProcessStartInfo("/bin/sh", "\"" + commandLine + "\"");
            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = Convert.ToString(inParameters["CurrentDirectory"]).Replace('\\', '/');
            using (Process process = Process.Start(startInfo))
            {
                outParameters["processId"] = (uint)process.Id;
            }
            outParameters["returnValue"] = 0u;
            return outParameters;
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count
        {
            get { return objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex selectPattern = new Regex(@"^\s*select\s+\*\s+from\s+(\w+)(?:\s+where\s+(\w+)\s*=\s*'?(.*?)'?)?\s*$", RegexOptions.IgnoreCase);

        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            Match select = selectPattern.Match(query.QueryString);
            if (!select.Success)
            {
                throw new ManagementException("Invalid query");
            }
            string value = select.Groups[3].Value;
            List<ManagementObject> objects = new List<ManagementObject>();

            switch (select.Groups[1].Value.ToLowerInvariant())
            {
                case "win32_service":
                    string stateFile = scope.MachineFolder + "/Services/" + value;
                    if (File.Exists(stateFile))
                    {
                        ManagementObject service = new ManagementObject();
                        string state = File.ReadAllText(stateFile).Trim();
                        service.StateFile = stateFile;
                        service["Name"] = value;
                        service["State"] = state;
                        service["Started"] = state == "Running";
                        objects.Add(service);
                    }
                    break;
                case "win32_processor":
                    ManagementObject processor = new ManagementObject();
                    processor["AddressWidth"] = (ushort)(Environment.Is64BitOperatingSystem ? 64 : 32);
                    objects.Add(processor);
                    break;
                case "win32_operatingsystem":
                    ManagementObject operatingSystem = new ManagementObject();
                    operatingSystem["Caption"] = Environment.OSVersion.ToString();
                    objects.Add(operatingSystem);
                    break;
                case "win32_share":
                    // The trailing '/' keeps the path whole when a backslash and a folder name are
                    // appended to it and the result is handed on as a command-line argument.
                    ManagementObject adminShare = new ManagementObject();
                    adminShare["Name"] = "ADMIN$";
                    adminShare["Path"] = scope.MachineFolder + "/Admin$/";
                    objects.Add(adminShare);
                    break;
                case "win32_process":
                    try
                    {
                        // Mono still finds a child of this process that has exited.
                        using (Process process = Process.GetProcessById(Convert.ToInt32(value)))
                        {
                            if (!process.HasExited)
                            {
                                ManagementObject processObject = new ManagementObject();
                                processObject["ProcessId"] = (uint)process.Id;
                                objects.Add(processObject);
                            }
                        }
                    }
                    catch (ArgumentException)
                    {
                        // No such process.
                    }
                    break;
                default:
                    throw new ManagementException("Invalid class");
            }
            return new ManagementObjectCollection(objects);
        }

        public void Dispose()
        {
        }
    }
}
