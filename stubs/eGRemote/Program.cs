// Stand-in for the helper eGRemote.exe, which ships with the product's scripts (and serves as
// eGRemote32.exe too). AgentSetup runs it, when the target machine is this machine, as
//   eGRemote.exe \\H /user:D\U /pwd:P /R /T:<seconds> /D:<folder> "<file>"
// It runs <file> with /bin/sh in <folder>, waits at most <seconds>, and writes the file's
// output; a line that says the run failed when the file is missing, exits non-zero or outlives
// the wait.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace eGRemote
{
    class Program
    {
        static int Main(string[] args)
        {
            int timeoutSeconds = -1;
            string folder = ".";
            foreach (string arg in args)
            {
                if (arg.StartsWith("/T:", StringComparison.OrdinalIgnoreCase))
                {
                    timeoutSeconds = Convert.ToInt32(arg.Substring(3));
                }
                else if (arg.StartsWith("/D:", StringComparison.OrdinalIgnoreCase))
                {
                    folder = arg.Substring(3);
                }
            }

            // The file comes last.
            string file = args.Length > 0 ? args[args.Length - 1] : string.Empty;
            string path = Path.Combine(folder, file);
            if (!File.Exists(path))
            {
                return Failed(path + " not found.");
            }

            ProcessStartInfo startInfo = new ProcessStartInfo("/bin/sh", "\"" + path + "\"");
            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = folder;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            using (Process process = Process.Start(startInfo))
            {
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(timeoutSeconds < 0 ? -1 : timeoutSeconds * 1000))
                {
                    process.Kill();
                    return Failed(file + " did not end within " + timeoutSeconds + " seconds.");
                }
                Console.Write(output.Result);
                Console.Write(error.Result);
                if (process.ExitCode != 0)
                {
                    return Failed(file + " exited with code " + process.ExitCode + ".");
                }
            }
            return 0;
        }

        static int Failed(string reason)
        {
            Console.WriteLine("eGRemote: the run failed: " + reason);
            return 1;
        }
    }
}
