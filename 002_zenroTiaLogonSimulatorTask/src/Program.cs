/*
 * Writes the DWORD value 2 named RemoteDesktop_SuppressWhenMinimized into the Terminal Server
 * Client key under HKEY_LOCAL_MACHINE, and also into its WOW6432Node copy when the machine looks
 * 64-bit. Main clears the console, prints a banner, makes both writes through TaskHelper, then
 * prints a green or red status line with a follow-up instruction. Any unhandled exception ends the
 * process quietly.
 */
using System;

namespace zenroTia.LogonSimulator.Task
{
    class Program
    {
        static void Main(string[] args)
        {
            // Registered first so that an exception anywhere later in Main goes to the handler
            // below, which ends the process with exit code 0.
            System.AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;

            clearCmd();

            startMsg();

            string pathWithOutWOW6432Node = @"Software\Microsoft\Terminal Server Client";
            string pathWithWOW6432Node = @"Software\WOW6432Node\Microsoft\Terminal Server Client";
            string key = @"RemoteDesktop_SuppressWhenMinimized";
            int value = 2;

            bool result = TaskHelper.CreateRegKey(pathWithOutWOW6432Node, key, value);
            // When the machine is not judged 64-bit, the second write is skipped and counted as
            // success, so only the first write decides the status.
            bool resultWithWOW6432Node = TaskHelper.is64BitOS() ? TaskHelper.CreateRegKey(pathWithWOW6432Node, key, value) : true;

            // Both writes must succeed. A missing key or denied access in either one leads to the
            // failed branch.
            if (result && resultWithWOW6432Node)
            {
                Console.Write("\n");
                showSuccessMsg("STATUS: Successful");
                Console.WriteLine("Please close and re-open all Remote Desktop sessions.");
            }
            else
            {
                Console.Write("\n");
                showFailedMsg("STATUS: Failed");
                Console.WriteLine("Please run the RDPSessionInteractiveTask.exe again!");
            }
        }

        private static void startMsg()
        {
            Console.Write(@"-------------------------------------------------------------
zenroTia Enterprise Logon Simulator – RDP Session Interactive Task
-------------------------------------------------------------
");
        }

        private static void clearCmd()
        {
            try
            {
                Console.Clear();
            }
            catch { }
        }

        /// <summary>
        /// The colour is reset before the optional message, so only the status line is green.
        /// </summary>
        private static void showSuccessMsg(string status, string msg = null)
        {
            try
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine(status);
                Console.ResetColor();
                if (!string.IsNullOrEmpty(msg))
                {
                    Console.WriteLine(msg);
                }
                Console.Write("\n");
            }
            catch { }
        }
        
        /// <summary>
        /// Unlike showSuccessMsg, the colour is reset after the optional message, so that message
        /// is also printed in red.
        /// </summary>
        private static void showFailedMsg(string status, string msg = null)
        {
            try
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(status);
                if (!string.IsNullOrEmpty(msg))
                {
                    Console.WriteLine(msg);
                }
                Console.ResetColor();
                Console.Write("\n");
            }
            catch { }
        }

        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            // Exit code 0 is also what Main gives on return, in both the success and failure
            // branches.
            Environment.Exit(0);
        }
    }
}
