/*
 * Drives one remote install or status check of a monitoring agent on a Windows host, using the
 * credentials and file locations passed in on the command line. Initialize must run first: it
 * copies the arguments into fields, decrypts the password and builds the list of setup files to
 * copy. Execute then picks between a read-only status check and a full install. A full install
 * runs the prerequisite chain first: reachability, remote connection, the absence of the three
 * named services, Admin$ access and the OS bitness. That chain copies the package and setup files,
 * and only then does the remote installer run. The outcome is reported through the InstallResult
 * text, which starts as "Failed".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zenroTia.Agent.Installer;
namespace AgentSetup
{
	internal class AgentDeployer
	{
		private string ipOrHostName;
		private string domain;
		private string userName;
		private string password;
		private string agentLocation;
		private string scriptLocation;
		private string uaidIniFile;
		private string proxyFile;
		private string osArchitecture;
		private string adminSharePath;
		/// <summary>
		/// TCP port probed by CheckTcpWindowsHost to decide whether the target machine is reachable
		/// at all.
		/// </summary>
		private int rpcPort = 135;
		private string agentServiceName = "obbeRexAgent";
		private string managerServiceName = "obbeRexTomcat";
		private string vmAgentServiceName = "dravoLio";
		private string installerFolderName = "evteLix";
		private string localHostName = string.Empty;
		private string setupScriptName = "setup.bat";
		/// <summary>
		/// Holds the single architecture-specific package found in CheckPrerequisites; it is filled
		/// there, not in Initialize.
		/// </summary>
		private List<string> agentFiles = new List<string>();
		/// <summary>
		/// Filled by Initialize with the setup script path, the uaid ini file and the proxy file,
		/// in that order, and copied after the package.
		/// </summary>
		private List<string> installationFiles = new List<string>();
		/// <summary>
		/// Stays "Failed" unless Execute or one of the checks replaces it, so any early return or
		/// caught exception leaves this value for the caller to read.
		/// </summary>
		private string installResult = "Failed";
		private string action = string.Empty;
		public AgentDeployer()
		{
		}
		internal string InstallResult
		{
			get
			{
				return this.installResult;
			}
			set
			{
				this.installResult = value;
			}
		}
		/// <summary>
		/// Returns false when any required argument is null or empty, when the password cannot be
		/// decrypted, or when an exception is thrown; Execute relies on the fields set here.
		/// </summary>
		internal bool Initialize(AgentArguments arguments)
		{
			bool result = true;
			try
			{
				this.ipOrHostName = arguments.IPorHostName;
				this.domain = arguments.Domain;
				this.userName = arguments.UserName;
				this.password = arguments.Password;
				this.agentLocation = arguments.AgentLocation;
				this.scriptLocation = arguments.ScriptLocation;
				this.uaidIniFile = arguments.UaidIniFile;
				this.proxyFile = arguments.ProxyFile;
				this.action = arguments.Action;
				// All nine values must be present, including the action and the proxy and ini
				// paths, even though a status check never uses the file paths.
				if (!arguments.ContainsEmptyValue(new string[]
				{
					this.ipOrHostName,
					this.userName,
					this.password,
					this.domain,
					this.action,
					this.agentLocation,
					this.scriptLocation,
					this.uaidIniFile,
					this.proxyFile
				}))
				{
					ConsoleLogger.LogInfo("IP/HostName: " + this.ipOrHostName);
					ConsoleLogger.LogInfo("Domain: " + this.domain);
					ConsoleLogger.LogInfo("UserName: " + this.userName);
					// Replaces the encrypted value in place; a null result is treated as a
					// decryption failure and stops initialization.
					this.password = PasswordDecryptor.Decrypt(this.password);
					if (this.password == null)
					{
						ConsoleLogger.LogError("Decrypting password has Failed. Due to some exception occured.");
						return false;
					}
					// Kept for InstallAgent, which compares it with the resolved target name to
					// detect an install onto this same machine.
					this.localHostName = SystemInfo.GetHostName();
					// The script path is built by joining the folder and "setup.bat" with a
					// backslash, for example "C:\scripts" becomes "C:\scripts\setup.bat".
					this.installationFiles.Add(this.scriptLocation + "\\" + this.setupScriptName);
					this.installationFiles.Add(this.uaidIniFile);
					this.installationFiles.Add(this.proxyFile);
				}
				else
				{
					ConsoleLogger.LogError("Arguments Missing - values can not be Null or Empty.");
					result = false;
				}
			}
			catch (Exception ex)
			{
				ConsoleLogger.LogError("Initialize Error: " + ex.Message);
				result = false;
			}
			return result;
		}
		/// <summary>
		/// The action is matched case-insensitively through ToLower. If Initialize never ran,
		/// action is still empty and only "Invalid Action." is logged.
		/// </summary>
		internal void Execute()
		{
			try
			{
				if (this.action.ToLower().Equals("checkegsetupstatus"))
				{
					ConsoleLogger.LogInfo("Checking eG Setup status...");
					this.CheckSetupStatus();
				}
				else
				{
					if (this.action.ToLower().Equals("installagent"))
					{
						ConsoleLogger.LogInfo("Checking eG Agent Prerequisites...");
						// InstallResult becomes "Installed" only when both the prerequisites and
						// the install succeed. A prerequisite run may instead set an "Already
						// installed" message while still returning false.
						if (this.CheckPrerequisites())
						{
							ConsoleLogger.LogInfo("Installing eG Agent...");
							if (this.InstallAgent())
							{
								this.InstallResult = "Installed";
							}
						}
					}
					else
					{
						ConsoleLogger.LogInfo("Invalid Action.");
					}
				}
			}
			catch (Exception ex)
			{
				ConsoleLogger.LogError("Start Agent installation process has failed. " + ex.Message);
			}
		}
		/// <summary>
		/// Each check gates the next one, and any failure logs its error and returns false. For the
		/// service lookups, Status false with an empty Error means the service is absent. Status
		/// true with an empty Error means it exists, and a non-empty Error means the lookup itself
		/// failed.
		/// </summary>
		private bool CheckPrerequisites()
		{
			bool result = false;
			try
			{
				PrerequisiteChecker checker = new PrerequisiteChecker(domain, this.userName, this.password);
				AgentPrerequisiteStatus status = checker.CheckTcpWindowsHost(this.ipOrHostName, this.rpcPort);
				if (status.Status)
				{
					ConsoleLogger.LogInfo("Machine accessible.");
					status = checker.CheckRemoteConnection(this.ipOrHostName);
					if (status.Status)
					{
						ConsoleLogger.LogInfo("Machine communication enabled.");
						// The manager, agent and VM agent services are checked in turn, and any
						// one already present blocks the install.
						status = checker.CheckRemoteSystemMatch(this.ipOrHostName, this.managerServiceName);
						if (!status.Status)
						{
							if (string.IsNullOrEmpty(status.Error))
							{
								ConsoleLogger.LogInfo("eG Manager not yet installed.");
								status = checker.CheckRemoteSystemMatch(this.ipOrHostName, this.agentServiceName);
								if (!status.Status)
								{
									if (string.IsNullOrEmpty(status.Error))
									{
										ConsoleLogger.LogInfo("eG Agent not yet installed.");
										status = checker.CheckRemoteSystemMatch(this.ipOrHostName, this.vmAgentServiceName);
										if (!status.Status)
										{
											if (string.IsNullOrEmpty(status.Error))
											{
												ConsoleLogger.LogInfo("eG VmAgent not yet installed.");
												status = checker.CheckNetworkShareAccess(this.ipOrHostName);
												if (status.Status)
												{
													ConsoleLogger.LogInfo("Admin$ share available.");
													status = checker.CheckRemoteOperatingSystem(this.ipOrHostName);
													if (status.Status)
													{
														this.osArchitecture = status.Info;
														ConsoleLogger.LogInfo("Target Machine OS bit is " + this.osArchitecture + ".");
														string path = string.Empty;
														// Any architecture text other than exactly "x64"
														// selects the x86 package.
														string packageError = (!this.osArchitecture.Equals("x64")) ? SystemInfo.FindWindowsPackage(this.agentLocation, "x86", out path) : SystemInfo.FindWindowsPackage(this.agentLocation, "x64", out path);
														if (string.IsNullOrEmpty(packageError))
														{
															// An empty path with no error falls through to the
															// "files are not available" log below and returns
															// false.
															if (!string.IsNullOrEmpty(path))
															{
																this.agentFiles.Add(this.agentLocation + "\\" + path);
																ConsoleLogger.LogInfo("Copying eG Agent...");
																// The package is copied before the setup files, each
																// with its own flag value. A failed package copy
																// skips the second copy.
																status = checker.CopyInstallerFiles(this.agentFiles, this.ipOrHostName, this.installerFolderName, true);
																if (status.Status)
																{
																	ConsoleLogger.LogInfo("eG Agent copied.");
																	ConsoleLogger.LogInfo("Copying Installation files...");
																	status = checker.CopyInstallerFiles(this.installationFiles, this.ipOrHostName, this.installerFolderName, false);
																	if (status.Status)
																	{
																		ConsoleLogger.LogInfo("Installation files copied.");
																		// Saved for InstallAgent, which needs the target's
																		// local path of the admin share; it is set only on
																		// this fully successful path.
																		this.adminSharePath = checker.GetAdminShareLocalPath(this.ipOrHostName);
																		result = true;
																	}
																	else
																	{
																		ConsoleLogger.LogError("Installation files could not be copied to the target server. " + status.Error);
																	}
																}
																else
																{
																	ConsoleLogger.LogError("eG Agent file could not be copied to the target server. " + status.Error);
																}
																return result;
															}
														}
														ConsoleLogger.LogError("eG Agent installation files could not be copied to the target server. Windows eG Agent " +
															(this.osArchitecture.Equals("x64") ? "64 bit" : "32 bit") +
															" files are not available in '" + this.agentLocation + "' location." + packageError);
													}
													else
													{
														ConsoleLogger.LogError("Windows OS bit validation has failed. " + status.Error);
													}
												}
												else
												{
													ConsoleLogger.LogError("Admin$ access failed. " + status.Error);
												}
												return result;
											}
										}
										// Reached when the VM agent lookup returned Status true or
										// reported an error. Only a true result with no error
										// counts as already installed; anything else is logged as
										// a lookup failure.
										if (status.Status)
										{
											if (string.IsNullOrEmpty(status.Error))
											{
												this.InstallResult = "eG VmAgent - Already installed.";
												ConsoleLogger.LogInfo("eG VmAgent already installed. eG Agent will not be installed if eG VmAgent is already installed.");
												return result;
											}
										}
										ConsoleLogger.LogError("Failed to find eG VmAgent Window service. " + status.Error);
										return result;
									}
								}
								// Same three-way reading of the status as above, applied to the
								// agent service lookup.
								if (status.Status)
								{
									if (string.IsNullOrEmpty(status.Error))
									{
										this.InstallResult = "eG Agent - Already installed.";
										ConsoleLogger.LogInfo("eG Agent already installed.");
										return result;
									}
								}
								ConsoleLogger.LogError("Failed to find eG Agent Window service. " + status.Error);
								return result;
							}
						}
						// Same three-way reading again, for the manager service lookup.
						if (status.Status)
						{
							if (string.IsNullOrEmpty(status.Error))
							{
								this.InstallResult = "eG Manager - Already installed.";
								ConsoleLogger.LogInfo("eG Manager already installed. eG Agent will not be installed if eG Manager is already installed.");
								return result;
							}
						}
						ConsoleLogger.LogError("Failed to find eG Manager Window service. " + status.Error);
					}
					else
					{
						ConsoleLogger.LogError("Machine communication failed. " + status.Error);
					}
				}
				else
				{
					ConsoleLogger.LogError("Machine not accessible. " + status.Error);
				}
			}
			catch (Exception ex)
			{
				ConsoleLogger.LogError("Agent Prerequisites Validation has failed. " + ex.Message);
			}
			return result;
		}
		/// <summary>
		/// Runs the copied setup script remotely and then waits for the agent service to reach the
		/// running state; both steps must succeed for true.
		/// </summary>
		private bool InstallAgent()
		{
			bool result = false;
			try
			{
				RemoteAgentInstaller installer = new RemoteAgentInstaller(this.domain, this.userName, this.password);
				// Compares the DNS name the target resolves to with this machine's host name plus
				// a dot. For example, a target resolving to "host1.corp.local" with a local name
				// "HOST1" gives "host1." as a prefix, so the install is treated as local.
				bool isLocalMachine = SystemInfo.ResolveHostName(this.ipOrHostName).ToLower().StartsWith(this.localHostName.ToLower() + ".");
				AgentControlStatus agentControlStatus = installer.InstallAgent(this.ipOrHostName, this.installerFolderName, this.setupScriptName, this.adminSharePath, this.scriptLocation, this.osArchitecture, isLocalMachine);
				if (agentControlStatus.Status)
				{
					// A successful script launch alone is not enough; the install only counts when
					// the agent service is seen running.
					agentControlStatus = installer.WaitForServiceRunning(this.ipOrHostName, this.agentServiceName);
					if (agentControlStatus.Status)
					{
						result = true;
						ConsoleLogger.LogInfo("eG Agent Installed.");
					}
					else
					{
						ConsoleLogger.LogError("eG Agent installation failed. " + agentControlStatus.Error);
					}
				}
				else
				{
					ConsoleLogger.LogError("eG Agent intstallation failed. " + agentControlStatus.Error);
				}
			}
			catch (Exception ex)
			{
				ConsoleLogger.LogError("Agent Installation process has failed. " + ex.Message);
			}
			return result;
		}
		/// <summary>
		/// Runs the same reachability and service-lookup chain as CheckPrerequisites but copies and
		/// installs nothing. It only sets InstallResult to describe which service, if any, is
		/// present.
		/// </summary>
		private void CheckSetupStatus()
		{
			try
			{
				PrerequisiteChecker checker = new PrerequisiteChecker(this.domain, this.userName, this.password);
				AgentPrerequisiteStatus status = checker.CheckTcpWindowsHost(this.ipOrHostName, this.rpcPort);
				if (status.Status)
				{
					ConsoleLogger.LogInfo("Machine accessible.");
					status = checker.CheckRemoteConnection(this.ipOrHostName);
					if (status.Status)
					{
						ConsoleLogger.LogInfo("Machine communication enabled.");
						status = checker.CheckRemoteSystemMatch(this.ipOrHostName, this.managerServiceName);
						if (!status.Status)
						{
							if (string.IsNullOrEmpty(status.Error))
							{
								ConsoleLogger.LogInfo("eG Manager not installed.");
								status = checker.CheckRemoteSystemMatch(this.ipOrHostName, this.agentServiceName);
								if (!status.Status)
								{
									if (string.IsNullOrEmpty(status.Error))
									{
										ConsoleLogger.LogInfo("eG Agent not installed.");
										status = checker.CheckRemoteSystemMatch(this.ipOrHostName, this.vmAgentServiceName);
										if (!status.Status)
										{
											if (string.IsNullOrEmpty(status.Error))
											{
												ConsoleLogger.LogInfo("eG VmAgent not installed.");
												// The only outcome where none of the three services
												// was found; lookup errors instead leave
												// InstallResult as "Failed".
												this.InstallResult = "eG Manager/Agent/VmAgent not available.";
												return;
											}
										}
										if (status.Status)
										{
											if (string.IsNullOrEmpty(status.Error))
											{
												this.InstallResult = "eG VmAgent - Already installed.";
												ConsoleLogger.LogInfo("eG VmAgent already installed. eG Agent will not be installed if eG VmAgent is already installed.");
												return;
											}
										}
										ConsoleLogger.LogError("Failed to find eG VmAgent Window service. " + status.Error);
										return;
									}
								}
								if (status.Status)
								{
									if (string.IsNullOrEmpty(status.Error))
									{
										this.InstallResult = "eG Agent - Already installed.";
										ConsoleLogger.LogInfo("eG Agent already installed.");
										return;
									}
								}
								ConsoleLogger.LogError("Failed to find eG Agent Window service. " + status.Error);
								return;
							}
						}
						// A manager found with no lookup error ends the check here, without
						// looking for the agent or VM agent services.
						if (status.Status)
						{
							if (string.IsNullOrEmpty(status.Error))
							{
								this.InstallResult = "eG Manager - Already installed.";
								ConsoleLogger.LogInfo("eG Manager already installed.");
								return;
							}
						}
						ConsoleLogger.LogError("Failed to find eG Manager Window service. " + status.Error);
					}
					else
					{
						ConsoleLogger.LogError("Machine communication failed. " + status.Error);
					}
				}
				else
				{
					ConsoleLogger.LogError("Machine not accessible. " + status.Error);
				}
			}
			catch (Exception ex)
			{
				ConsoleLogger.LogError("Check eG setup status has failed. " + ex.Message);
			}
		}
	}
}
