/*
 * Runs RDPSessionInteractiveTask.exe under mono on a copied registry folder, then reads back from
 * that folder the value the program was meant to set.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    public class LogonSimulatorTests
    {
        /// <summary>
        /// Mono's file-backed registry stores each key as a folder under its hive name, with the
        /// key's values in a values.xml file inside it.
        /// </summary>
        const string KeyFolder = "LocalMachine/software/microsoft/terminal server client";

        static string Run(string registry)
        {
            return Programs.Run("mono", new Dictionary<string, string> { { "MONO_REGISTRY_PATH", registry } },
                Programs.LogonSimulator);
        }

        [Fact]
        public void SetsSuppressWhenMinimizedToTwo()
        {
            string registry = Programs.CopyRegistry();

            string output = Run(registry);

            Assert.Contains("STATUS: Successful", output);
            XElement value = XDocument.Load(Path.Combine(registry, KeyFolder, "values.xml")).Root.Elements("value")
                .Single(element => (string)element.Attribute("name") == "RemoteDesktop_SuppressWhenMinimized");
            Assert.Equal("2", value.Value.Trim());
            Directory.Delete(registry, true);
        }

        [Fact]
        public void FailsWithoutTheTerminalServerClientKey()
        {
            string registry = Programs.CopyRegistry();
            // Removing the key's folder removes the key itself from the registry that Mono shows
            // the program.
            Directory.Delete(Path.Combine(registry, KeyFolder), true);

            string output = Run(registry);

            Assert.Contains("STATUS: Failed", output);
            Directory.Delete(registry, true);
        }
    }
}
