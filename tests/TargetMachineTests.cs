/*
 * Runs AgentSetup's installagent and checkegsetupstatus actions against the target "localhost" and
 * checks two things: what the run printed, and what it left in the target's share and service
 * folders. Each test builds its own Installation and removes the folders afterwards. A test
 * changes one thing first, such as deleting a folder, writing a service file or setting an
 * environment variable, to reach one branch of AgentSetup. The tests use the same /localhost
 * folder, so running them in parallel would let one test's files break another.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// installagent and checkegsetupstatus on the stand-in target machine "localhost", through
    /// WMI. The tests of this class share /localhost and so run one after another.
    /// </summary>
    public class TargetMachineTests
    {
        /// <summary>
        /// The stub reports AddressWidth from Environment.Is64BitOperatingSystem, so the package
        /// AgentSetup picks follows this machine's bitness.
        /// </summary>
        static readonly string targetPackage = Environment.Is64BitOperatingSystem ? "Windows_Agent_x64.zip" : "Windows_Agent.zip";
        static readonly string otherPackage = Environment.Is64BitOperatingSystem ? "Windows_Agent.zip" : "Windows_Agent_x64.zip";

        [Fact]
        public void InstallAgentCopiesTheSetupRunsItAndWaitsForTheService()
        {
            using (Installation installation = new Installation("localhost"))
            {
                string output = installation.Run("installagent");

                Assert.Contains("Status: Installed", output);
                // The setup files are copied into this folder under the target's Admin$ share.
                string folder = installation.AdminShare + "/evteLix/";
                string bitness = Environment.Is64BitOperatingSystem ? "x64" : "x86";
                Assert.True(File.Exists(folder + targetPackage));
                // Each package's zip holds one entry named after its bitness, so this file proves
                // the chosen package was extracted.
                Assert.True(File.Exists(folder + "agent_" + bitness + ".txt"));
                Assert.False(File.Exists(folder + otherPackage));
                Assert.True(File.Exists(folder + "setup.bat"));
                Assert.True(File.Exists(folder + "uaid.ini"));
                Assert.True(File.Exists(folder + "proxy.txt"));
                // setup.bat writes Running into the agent's service file, which is the state
                // AgentSetup waits for after running setup.
                Assert.Equal("Running", File.ReadAllText(installation.Services + "/obbeRexAgent").Trim());
            }
        }

        [Fact]
        public void InstallAgentReadsALogThatBeginsWithTheResultCode()
        {
            // The log starts with ResultCode and has no [ResponseResult] section line before it.
            using (Installation installation = new Installation("localhost", "ResultCode=0\n"))
            {
                Assert.Contains("Status: Installed", installation.Run("installagent"));
            }
        }

        [Fact]
        public void SetupStatusWithoutServicesIsNotAvailable()
        {
            using (Installation installation = new Installation("localhost"))
            {
                // With no files under Services, every Win32_Service query finds nothing.
                Assert.Contains("Status: eG Manager/Agent/VmAgent not available.", installation.Run("checkegsetupstatus"));
            }
        }

        [Theory]
        [InlineData("obbeRexTomcat", "eG Manager - Already installed.")]
        [InlineData("obbeRexAgent", "eG Agent - Already installed.")]
        [InlineData("dravoLio", "eG VmAgent - Already installed.")]
        public void AServiceThatIsThereIsReportedAndStopsTheInstall(string service, string result)
        {
            using (Installation installation = new Installation("localhost"))
            {
                // A service file means the service exists, even when it is stopped. Installing
                // must then stop before anything is copied, as the last assertion checks.
                File.WriteAllText(installation.Services + "/" + service, "Stopped");

                Assert.Contains("Status: " + result, installation.Run("checkegsetupstatus"));
                Assert.Contains("Status: " + result, installation.Run("installagent"));
                Assert.False(Directory.Exists(installation.AdminShare + "/evteLix"));
            }
        }

        [Fact]
        public void TargetThatIsNotListeningOnTheRpcPortIsNotAccessible()
        {
            using (Installation installation = new Installation("127.0.0.2"))
            {
                Assert.Contains("ERROR: Machine not accessible.", installation.Run("installagent"));
            }
        }

        [Fact]
        public void TargetWithAnotherTtlThanWindowsIsRefused()
        {
            using (Installation installation = new Installation("localhost"))
            {
                // The variable reaches windows-target.sh through the environment of the run. With
                // the value 64, the target must be refused as not Windows.
                string output = installation.Run("checkegsetupstatus", new Dictionary<string, string> { { "STANDIN_TTL", "64" } });

                Assert.Contains("Only Windows computers/hosts are supported for agent installation.", output);
                Assert.Contains("Status: Failed", output);
            }
        }

        [Fact]
        public void TargetWithoutAdminShareFails()
        {
            using (Installation installation = new Installation("localhost"))
            {
                Directory.Delete(installation.AdminShare);

                string output = installation.Run("installagent");

                // The expected text is built from the same Win32Exception code, so it matches
                // whatever message the platform gives for that code.
                Assert.Contains("ERROR: Admin$ access failed. " + new Win32Exception(53).Message, output);
                Assert.Contains("Status: Failed", output);
            }
        }

        [Fact]
        public void PackageForTheTargetsBitnessMissingFails()
        {
            using (Installation installation = new Installation("localhost"))
            {
                // Only the package for the target's bitness is removed; the other package is still
                // present but must not be used in its place.
                File.Delete(installation.Input + "/agent/" + targetPackage);

                string output = installation.Run("installagent");

                Assert.Contains("files are not available in '", output);
                Assert.Contains("Status: Failed", output);
                Assert.False(Directory.Exists(installation.AdminShare + "/evteLix"));
            }
        }
    }
}
