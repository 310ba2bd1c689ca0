namespace Welbetor.IA.iPCS.ChronusENG.CIMAgent.Core.RS
{
    /// <summary>
    /// AgentRevision
    /// </summary>
    public class AgentRevisionRS
    {
        /// <summary>
        /// Name
        /// </summary>
        public const string Name = "RS";

        /// <summary>
        /// Revision
        /// </summary>
        public const string Revision = "R1.03.00";
    }
}
