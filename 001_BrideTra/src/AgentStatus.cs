/*
 * Holds one agent's status as settable text fields plus a Light value, and can return a shallow
 * copy of them.
 */
using System.Windows.Forms;

namespace BrideTra
{
    public sealed class AgentStatus
    {
        public string SelneNo { get; set; } = string.Empty;
        public string Device { get; set; } = string.Empty;
        public Light Light { get; set; }
        public string Activity { get; set; } = string.Empty;
        public string LastJob { get; set; } = string.Empty;

        /// <summary>
        /// Shallow copy: setting a property on the copy leaves the original's property unchanged.
        /// </summary>
        public AgentStatus Copy()
        {
            return (AgentStatus)MemberwiseClone();
        }
    }
}
