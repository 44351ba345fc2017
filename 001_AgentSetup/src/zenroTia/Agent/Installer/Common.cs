/*
 * Two mutable result records, one for a prerequisite step and one for an agent control step. Each
 * holds which step it describes, whether it succeeded, and error and informational text. A new
 * instance starts with step Unknown, Status false and both texts empty rather than null, so
 * readers can compare or append without null checks.
 */
using System.Security;
using System.IO.Compression;

namespace zenroTia.Agent.Installer
{
    public class AgentPrerequisiteStatus
    {
        bool m_status;
        PrerequisiteSteps m_StepName = PrerequisiteSteps.Unknown;
        string m_Error = string.Empty;
        string m_Info = string.Empty;

        public AgentPrerequisiteStatus()
        {
        }

        #region Properties
        public PrerequisiteSteps StepName 
        { 
            get { return m_StepName; } 
            set { m_StepName = value; }
        }

        /// <summary>
        /// Defaults to false, so a step counts as failed until a caller sets it.
        /// </summary>
        public bool Status
        {
            get { return m_status; }
            set { m_status = value; }
        }

        public string Error
        {
            get { return m_Error; }
            set { m_Error = value; }
        }

        public string Info
        {
            get { return m_Info; }
            set { m_Info = value; }
        }
        #endregion Properties
    }

    public class AgentControlStatus
    {
        bool m_status;
        AgentControlSteps m_StepName = AgentControlSteps.Unknown;
        string m_Error = string.Empty;
        string m_Info = string.Empty;

        public AgentControlStatus()
        {
        }

        #region Properties
        public AgentControlSteps StepName { get { return m_StepName; } set { m_StepName = value; } }

        public bool Status
        {
            get { return m_status; }
            set { m_status = value; }
        }

        public string Error
        {
            get { return m_Error; }
            set { m_Error = value; }
        }

        public string Info
        {
            get { return m_Info; }
            set { m_Info = value; }
        }
        #endregion Properties
    }
}
