using System;
namespace zenroTia.Agent.Installer
{
	//'Enum for all the Agent Control steps.
	[Flags]
	public enum AgentControlSteps
	{
		/// <summary>
		/// Sequential values rather than bits; compare for equality only.
		/// </summary>
		Install = 0x0,
		AgentServiceStatus = 0x1,
		UnIninstall = 0x2,
		ReInstall = 0x3,
		Unknown = 0x4
	}
}
