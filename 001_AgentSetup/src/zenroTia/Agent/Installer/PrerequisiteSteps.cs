using System;
namespace zenroTia.Agent.Installer
{
	//'Enum for all the prerequisite steps.
	[Flags]
	public enum PrerequisiteSteps
	{
		/// <summary>
		/// These values are sequential numbers, not single bits, so they must be compared for
		/// equality and not combined.
		/// </summary>
		DNSResolve = 0x0,
		Ping = 0x1,
		AdminShare = 0x2,
		AgentService = 0x3,
		OSBitValidation = 0x4,
		CopyFiles = 0x5,
		Unknown = 0x6
	}
}
