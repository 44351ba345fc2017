using System;

namespace AgentSetup
{
    /// <summary>
    /// Writes the installation log to the console, one line a message, which the manager that
    /// started this program reads.
    /// </summary>
    class ConsoleLogger
    {
        internal static void LogInfo(string message)
        {
            Console.WriteLine(message);
        }

        internal static void LogError(string message)
        {
            Console.WriteLine("ERROR: " + message);
        }
    }
}
