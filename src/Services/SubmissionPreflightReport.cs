/*
 * Collects a preflight run's header text, its slide and visited-shape counts, and the findings it
 * produced.
 */
using System.Collections.Generic;

namespace EVNERIA.Services
{
    internal sealed class SubmissionPreflightReport
    {
        public string HeaderLine { get; set; }
        public int SlideCount { get; set; }
        public int ShapeCountVisited { get; set; }
        public List<SubmissionPreflightFinding> Findings { get; } = new List<SubmissionPreflightFinding>();
    }
}
