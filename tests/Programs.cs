using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Tests
{
    /// <summary>
    /// Runs the built programs as their users do: the exe under mono, with arguments and
    /// environment, and what it printed read back.
    /// </summary>
    static class Programs
    {
        // tests/bin/<configuration>/net48/
        static readonly DirectoryInfo outputFolder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
        internal static readonly string Root = outputFolder.Parent.Parent.Parent.Parent.FullName;
        static readonly string configuration = outputFolder.Parent.Name;

        internal static readonly string AgentSetup = Built("001_AgentSetup", "AgentSetup.exe");
        internal static readonly string LogonSimulator = Built("002_zenroTiaLogonSimulatorTask", "RDPSessionInteractiveTask.exe");
        internal static readonly string EGRemote = Built("stubs/eGRemote", "eGRemote.exe");

        /// <summary>
        /// The password as the manager hands it: Base64 of its DPAPI protection on this machine.
        /// </summary>
        internal static readonly string EncryptedPassword = Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes("P@ss w0rd"), null, DataProtectionScope.LocalMachine));

        static string Built(string project, string exe)
        {
            return Path.Combine(Root, project, "bin", configuration, "net48", exe);
        }

        internal static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A copy of stubs/registry, the target machine's HKLM.
        /// </summary>
        internal static string CopyRegistry()
        {
            string copy = NewFolder();
            string registry = Path.Combine(Root, "stubs", "registry");
            foreach (string file in Directory.GetFiles(registry, "*", SearchOption.AllDirectories))
            {
                string target = copy + file.Substring(registry.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return copy;
        }

        /// <summary>
        /// Runs AgentSetup on the stand-in target machine (stubs/windows-target.sh), with HKLM in
        /// the registry folder given, and returns its output.
        /// </summary>
        internal static string RunAgentSetup(string registry, IDictionary<string, string> environment, params string[] arguments)
        {
            string[] command = new[] { Path.Combine(Root, "stubs", "windows-target.sh"), "mono", AgentSetup }.Concat(arguments).ToArray();
            Dictionary<string, string> variables = new Dictionary<string, string>(environment ?? new Dictionary<string, string>());
            variables["MONO_REGISTRY_PATH"] = registry;
            return Run("/bin/sh", variables, command);
        }

        /// <summary>
        /// All the arguments a manager passes, for the input folder of an Installation.
        /// </summary>
        internal static string[] Arguments(string host, string action, string input)
        {
            return new[]
            {
                "-IPorHostName", host, "-Domain", "CORP", "-UserName", "admin", "-Password", EncryptedPassword,
                "-Action", action, "-AgentLocation", Windows(input + "/agent"),
                // Given with '/', so that Mono starts the helper found in it.
                "-ScriptLocation", input + "/scripts",
                "-UaidIniFile", Windows(input + "/uaid.ini"), "-ProxyFile", Windows(input + "/proxy.txt")
            };
        }

        /// <summary>
        /// The path with backslashes, as on Windows; MONO_IOMAP maps it back.
        /// </summary>
        static string Windows(string path)
        {
            return path.Replace('/', '\\');
        }

        internal static string Run(string fileName, IDictionary<string, string> environment, params string[] arguments)
        {
            // Mono splits the arguments as a POSIX shell does: each is single-quoted.
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName,
                string.Join(" ", arguments.Select(argument => "'" + argument.Replace("'", "'\\''") + "'")));
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            foreach (KeyValuePair<string, string> variable in environment)
            {
                startInfo.EnvironmentVariables[variable.Key] = variable.Value;
            }
            using (Process process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output + error.Result;
            }
        }
    }

    /// <summary>
    /// One installagent or checkegsetupstatus run: the input that the manager hands AgentSetup,
    /// and the stand-in target machine H, whose Admin$ share is /H/Admin$ and whose services are
    /// the files /H/Services/name.
    /// </summary>
    sealed class Installation : IDisposable
    {
        internal const string GoodLog = "[ResponseResult]\nResultCode=0\n";

        internal readonly string Host;
        internal readonly string Input = Programs.NewFolder();
        internal readonly string Registry = Programs.CopyRegistry();
        internal readonly string AdminShare;
        internal readonly string Services;

        /// <summary>
        /// The agent packages, setup.bat that writes the log given and starts the agent service,
        /// the ini and proxy files, and the target machine's share and service folders.
        /// </summary>
        internal Installation(string host, string setupLog = GoodLog)
        {
            Host = host;
            AdminShare = "/" + host + "/Admin$";
            Services = "/" + host + "/Services";
            if (Directory.Exists("/" + host))
            {
                Directory.Delete("/" + host, true);
            }
            Directory.CreateDirectory(AdminShare);
            Directory.CreateDirectory(Services);
            Directory.CreateDirectory(Input + "/agent");
            Directory.CreateDirectory(Input + "/scripts");
            AddPackage("Windows_Agent_x64.zip", "agent_x64.txt");
            AddPackage("Windows_Agent.zip", "agent_x86.txt");
            File.WriteAllText(Input + "/scripts/setup.bat",
                "printf '" + setupLog.Replace("\n", "\\n") + "' > setup.log\n" +
                "echo Running > " + Services + "/obbeRexAgent\n");
            File.WriteAllText(Input + "/uaid.ini", "[UAID]\n");
            File.WriteAllText(Input + "/proxy.txt", "proxy\n");
        }

        void AddPackage(string zipName, string entryName)
        {
            using (ZipArchive zip = ZipFile.Open(Input + "/agent/" + zipName, ZipArchiveMode.Create))
            {
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entryName).Open()))
                {
                    writer.Write(entryName);
                }
            }
        }

        internal string Run(string action, IDictionary<string, string> environment = null)
        {
            return Programs.RunAgentSetup(Registry, environment, Programs.Arguments(Host, action, Input));
        }

        public void Dispose()
        {
            Directory.Delete("/" + Host, true);
            Directory.Delete(Input, true);
            Directory.Delete(Registry, true);
        }
    }
}
