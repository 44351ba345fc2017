/*
 * Opens and closes an authenticated network connection to a remote resource through the Win32
 * network API, using credentials supplied at construction. Connect builds a level-2 use record
 * from the stored path, user, domain and password and passes it to NetUseAdd. Disconnect removes
 * that same connection by passing the stored path to NetUseDel. Neither method throws: each
 * returns an empty string on success and a message otherwise, so callers must test the result.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace AgentSetup
{
    internal class NetworkShare
    {
        /// <summary>
        /// Remote resource path. It is the remote name when connecting and the use name when
        /// disconnecting, so both calls address the same connection.
        /// </summary>
        string m_Servername;
        string m_Username;
        string m_Password;
        string m_Domain;

        #region Types

        /// <summary>
        /// Values are passed to native code unchanged, so each must equal the matching native
        /// constant.
        /// </summary>
        public enum ResourceScope
        {
            /// <summary>
            /// All currently connected resources.
            /// </summary>
            Connected = 1,
            GlobalNet = 2,
            Remembered = 3,
            Recent = 4,
            Context = 5,
        };

        public enum ResourceType
        {
            /// <summary>
            /// All resources.
            /// </summary>
            Any = 0,
            /// <summary>
            /// All disk resources.
            /// </summary>
            Disk = 1,
            /// <summary>
            /// All printer resources.
            /// </summary>
            Print = 2,
            Reserved = 8,
        };

        public enum DisplayType
        {
            Generic = 0,
            Domain = 1,
            Server = 2,
            Share = 3,
            File = 4,
            Group = 5,
            Network = 6,
            Root = 7,
            ShareAdmin = 8,
            Directory = 9,
            Tree = 10,
            NdsContainer = 11,
        };

        /// <summary>
        /// Field order and types mirror the native level-2 use record. Sequential layout and the
        /// Unicode charset make each string marshal as a wide-character pointer, so reordering or
        /// retyping a field corrupts the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct UseInfo
        {
            internal string localName;
            internal string remoteName;
            internal string password;
            internal uint status;
            internal uint assignmentType;
            internal uint refCount;
            internal uint useCount;
            internal string userName;
            internal string domainName;
        };

        /// <summary>
        /// Declared as a class, so it is marshalled by reference as a pointer to the native record.
        /// Its strings default to null, so unset fields cross as null pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class NetResource
        {
            public ResourceScope scope;
            public ResourceType resourceType;
            public DisplayType displayType;
            public int usage;
            public string localName = null;
            public string remoteName = null;
            public string comment = null;
            public string provider = null;
        };
        #endregion Types

        #region Imports

        [DllImport("NetApi32.dll", EntryPoint = "NetUseAdd", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint NetUseAdd(string UncServerName, uint Level, ref UseInfo Buf, out uint ParmError);

        [DllImport("NetApi32.dll", EntryPoint = "NetUseDel", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint NetUseDel(string UncServerName, string UseName, uint ForceCond);

        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int WNetAddConnection2(NetResource _NetResource, string sPass, string sUser, int iFlags);

        [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        static extern int WNetCancelConnection2(string sName, int flags, bool force);
        #endregion Imports

        #region Constructors
        /// <summary>
        /// Private, so an instance can only be created with the four-argument constructor.
        /// </summary>
        NetworkShare()
        {
        }

        internal NetworkShare(string servername, string domain, string username, string password)
        {
            this.m_Servername = servername;
            this.m_Username = username;
            this.m_Password = password;
            this.m_Domain = domain;
        }
        #endregion Constructors

        #region Methods

        internal string Connect()
        {
            string error = string.Empty;
            try
            {
                // localName stays null, so the connection is made without mapping a local device
                // name. assignmentType 0 selects a disk device.
                UseInfo useinfo = new UseInfo();
                useinfo.remoteName = this.m_Servername;
                useinfo.password = this.m_Password;
                useinfo.assignmentType = 0;
                useinfo.userName = this.m_Username;
                useinfo.domainName = this.m_Domain;
                useinfo.useCount = 1;

                // Only meaningful when NetUseAdd rejects a parameter, and it is ignored here.
                uint paramErrorIndex; // This parameter is typically zero.

                // Make the connection
                int retcode = (int)NetUseAdd(null, 2, ref useinfo, out paramErrorIndex);

                // A non-zero result is a Win32 error code, and Win32Exception turns it into the
                // system's message text for that code.
                if (retcode != 0)
                {
                    error = new Win32Exception(retcode).Message;
                }
            }
            catch (Exception ex)
            {
                // Loading or marshalling failures are also reported as text, so Connect never
                // throws.
                error = ex.Message;
            }
            return error;
        }

        /// <summary>
        /// Removes the connection by the same path Connect used. Force level 2 closes it even when
        /// files on it are still open.
        /// </summary>
        internal string Disconnect()
        {
            string error = string.Empty;
            try
            {
                // Remove the connection
                int retcode = (int)NetUseDel(null, this.m_Servername, 2);

                if (retcode != 0)
                {
                    error = new Win32Exception(retcode).Message;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return error;
        }

        /// <summary>
        /// Only suppresses finalization and releases nothing, so the connection stays open until
        /// Disconnect is called.
        /// </summary>
        internal void Dispose()
        {
            try { GC.SuppressFinalize(this); }
            catch { }
        }
        #endregion Methods
    }
}
