/*
 * Wraps the two system checks Program needs: writing a DWORD under HKEY_LOCAL_MACHINE and guessing
 * whether the OS is 64-bit. Each returns false instead of throwing.
 */
using Microsoft.Win32;
using System;
using System.IO;

namespace zenroTia.LogonSimulator.Task
{
    class TaskHelper
    {
        public static bool CreateRegKey(string path, string key, int value)
        {
            try
            {
                RegistryKey registryKey = Registry.LocalMachine;
                // Opens an existing subkey for writing and never creates one. A missing path gives
                // null and returns false, as does any exception, such as lacking rights.
                RegistryKey subKey = registryKey.OpenSubKey(path, true);

                if (subKey != null)
                {
                    subKey.SetValue(key, value, RegistryValueKind.DWord);
                    subKey.Close();
                    return true;
                }
            }
            catch{ }
            return false;
        }

        public static bool is64BitOS()
        {
            try
            {
                // The presence of the x86 Program Files folder on drive C is taken as the sign of
                // a 64-bit OS.
                if (Directory.Exists(@"C:\Program Files (x86)\"))
                {
                    return true;
                }
                return false;
            }
            catch { }
            return false;
        }
    }
}
