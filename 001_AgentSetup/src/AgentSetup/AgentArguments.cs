/*
 * Exposes the setup tool's command-line options as named properties on top of ArgumentsStore,
 * which parses the raw args into key/value pairs once, at construction. Each property looks up its
 * key by bare name, so "-Domain value" on the command line answers Domain. Path-like options turn
 * a "~$~" placeholder back into spaces and fall back to an empty string. The plain options return
 * null when absent.
 */
using zenroTia.Common.Utilities;
using System;

namespace AgentSetup
{
    class AgentArguments : ArgumentsStore
    {
        internal AgentArguments(string[] args): base(args) { }
        /// <summary>
        /// Lets the caller choose the key prefix; a null or empty pattern falls back to "-" in the
        /// base class.
        /// </summary>
        internal AgentArguments(string[] args , string keyLeadingPattern) : base(args, keyLeadingPattern) { }


        /// <summary>
        /// Returns null, not an empty string, when the option was not given; UserName, Password,
        /// IPorHostName and Action behave the same way.
        /// </summary>
        internal string Domain
        {
            get
            {
                return GetValue("Domain");
            }
        }

        internal string UserName
        {
            get
            {
                return GetValue("UserName");
            }
        }

        internal string Password
        {
            get
            {
                return GetValue("Password");
            }
        }

        internal string IPorHostName
        {
            get
            {
                return GetValue("IPorHostName");
            }

        }

        internal string Action
        {
            get
            {
                return GetValue("Action");
            }

        }

        /// <summary>
        /// Every "~$~" in the raw value becomes a space, e.g. "C:\Program~$~Files\Agent" yields
        /// "C:\Program Files\Agent"; a missing or empty option yields string.Empty. ScriptLocation,
        /// UaidIniFile and ProxyFile follow the same rule.
        /// </summary>
        internal string AgentLocation
        {
            get
            {
                string agentLocation = GetValue("AgentLocation");

                if (!string.IsNullOrEmpty(agentLocation))
                {
                    agentLocation = agentLocation.Replace("~$~", " ");
                }
                else
                {
                    agentLocation = string.Empty;
                }
                return agentLocation;
            }

        }

        internal string ScriptLocation
        {
            get
            {
                string scriptLocation  = GetValue("ScriptLocation");

                if (!string.IsNullOrEmpty(scriptLocation))
                {
                    scriptLocation = scriptLocation.Replace("~$~", " ");
                }
                else
                {
                    scriptLocation = string.Empty;
                }
                return scriptLocation;
            }

        }

        internal string UaidIniFile
        {
            get
            {
                string uaidIniFile =  GetValue("UaidIniFile");

                if (!string.IsNullOrEmpty(uaidIniFile))
                {
                    uaidIniFile = uaidIniFile.Replace("~$~", " ");
                }
                else
                {
                    uaidIniFile = string.Empty;
                }
                return uaidIniFile;
            }
            
        }

        internal string ProxyFile
        {
            get
            {
                string proxyFile = GetValue("ProxyFile");

                if (!string.IsNullOrEmpty(proxyFile))
                {
                    proxyFile = proxyFile.Replace("~$~", " ");
                }
                else
                {
                    proxyFile = string.Empty;
                }
                return proxyFile;
            }

        }

        /// <summary>
        /// Checks the array passed in, not the parsed options: it returns true as soon as any
        /// element is null or empty, and a null or zero-length array gives false.
        /// </summary>
        internal bool ContainsEmptyValue(string[] arguments)
        {
            if (arguments != null)
            {
                if (arguments.Length >0)
                {
                    foreach(var item in arguments)
                    {
                        if(string.IsNullOrEmpty(item))
                        {
                            return true;
                        }

                    }
                }
            }

            return false;
        }
    }
}
