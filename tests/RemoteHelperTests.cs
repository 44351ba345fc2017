/*
 * Runs installagent against this machine under a name with a domain suffix, with the built
 * eGRemote.exe copied into the script folder. The tests check the reported status when setup
 * succeeds, when it writes a lot of output, when its log holds a failure code and when the helper
 * is absent.
 */
using System.IO;
using System.Net;
using Xunit;

namespace Tests
{
    /// <summary>
    /// installagent when the target is this machine, under the dotted name that the stand-in's
    /// hosts file gives it: setup runs through the helper eGRemote.exe in the script folder.
    /// </summary>
    public class RemoteHelperTests
    {
        static readonly string thisMachine = Dns.GetHostName() + ".standin.local";

        static Installation WithHelper(string setupLog = Installation.GoodLog)
        {
            Installation installation = new Installation(thisMachine, setupLog);
            // The helper must sit in the script folder that -ScriptLocation names, because that is
            // where AgentSetup starts it from.
            File.Copy(Programs.EGRemote, installation.Input + "/scripts/eGRemote.exe");
            return installation;
        }

        [Fact]
        public void InstallAgentRunsSetupThroughTheHelper()
        {
            using (Installation installation = WithHelper())
            {
                Assert.Contains("Status: Installed", installation.Run("installagent"));
            }
        }

        [Fact]
        public void HelperThatWritesMoreThanAPipeBufferIsNotBlocked()
        {
            using (Installation installation = WithHelper())
            {
                string setup = installation.Input + "/scripts/setup.bat";
                // Prepending 200000 bytes of output, more than a pipe buffer holds, means the run
                // can only finish if each process reading the pipes drains them while setup is
                // still running.
                File.WriteAllText(setup, "head -c 200000 /dev/zero\n" + File.ReadAllText(setup));

                Assert.Contains("Status: Installed", installation.Run("installagent"));
            }
        }

        [Fact]
        public void ResultCodeOfTheLogIsDescribed()
        {
            // The log carries ResultCode=-3, and the output must turn that code into its
            // description rather than just a number.
            using (Installation installation = WithHelper("[ResponseResult]\nResultCode=-3\n"))
            {
                string output = installation.Run("installagent");

                Assert.Contains("Required data not found in the Setup.iss file.", output);
                Assert.Contains("Status: Failed", output);
            }
        }

        [Fact]
        public void MissingHelperFailsWithItsStartError()
        {
            // Built without WithHelper, so the script folder has no eGRemote.exe and starting it
            // fails. The output must name the missing file.
            using (Installation installation = new Installation(thisMachine))
            {
                string output = installation.Run("installagent");

                Assert.Contains("ERROR: eG Agent intstallation failed.", output);
                Assert.Contains("eGRemote.exe", output);
                Assert.Contains("Status: Failed", output);
            }
        }
    }
}
