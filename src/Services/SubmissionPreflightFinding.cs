/*
 * Holds one preflight result: its severity, category, short summary and longer detail text.
 */
namespace EVNERIA.Services
{
    internal sealed class SubmissionPreflightFinding
    {
        public SubmissionPreflightSeverity Severity { get; set; }
        public string Category { get; set; }
        public string Summary { get; set; }
        public string Detail { get; set; }
    }
}
