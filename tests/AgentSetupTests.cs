/*
 * Runs AgentSetup.exe with the full set of manager arguments, each test altering one of them or
 * the registry folder, and checks the printed log for the message of the check that stopped the
 * run. Run deletes the registry folder once the program has ended, so each call needs a fresh copy
 * or folder.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The gates that AgentSetup passes before it acts on the target machine.
    /// </summary>
    public class AgentSetupTests
    {
        static string Run(string registry, params string[] arguments)
        {
            string output = Programs.RunAgentSetup(registry, null, arguments);
            Directory.Delete(registry, true);
            return output;
        }

        static string[] AllArguments(string action)
        {
            return Programs.Arguments("localhost", action, Path.GetTempPath() + "input");
        }

        [Fact]
        public void ArgumentLeftOutFails()
        {
            // Arguments yields 18 strings, nine key/value pairs. Take(16) drops the last pair,
            // "-ProxyFile" and its path, so one required value is missing.
            string output = Run(Programs.CopyRegistry(), AllArguments("installagent").Take(16).ToArray());

            Assert.Contains("Arguments Missing - values can not be Null or Empty.", output);
            Assert.Contains("Status: Failed", output);
        }

        [Fact]
        public void PasswordThatIsNotEncryptedFails()
        {
            string[] arguments = AllArguments("installagent");
            // Index 7 is the value after "-Password" (0 -IPorHostName, 1 host, ... 6 -Password, 7
            // value). The plain text is not valid Base64 because of the '@', so
            // PasswordDecryptor's FromBase64String throws and Decrypt returns null.
            arguments[7] = "P@ssw0rd";

            string output = Run(Programs.CopyRegistry(), arguments);

            Assert.Contains("Decrypting password has Failed.", output);
            Assert.Contains("Status: Failed", output);
        }

        [Fact]
        public void MissingDotNetFrameworkStops()
        {
            // An empty folder as HKLM holds none of the registry keys of an installed framework.
            // The run must stop there, before it logs the host line.
            string output = Run(Programs.NewFolder(), AllArguments("installagent"));

            Assert.Contains("Missing .NET framework. Please install .NET framework 4.5 or later, and try again.", output);
            Assert.DoesNotContain("IP/HostName", output);
        }

        [Fact]
        public void UnknownActionFails()
        {
            // The arguments are still logged, as the UserName line shows, before the unknown
            // action is rejected.
            string output = Run(Programs.CopyRegistry(), AllArguments("uninstallagent"));

            Assert.Contains("UserName: admin", output);
            Assert.Contains("Invalid Action.", output);
            Assert.Contains("Status: Failed", output);
        }
    }
}
