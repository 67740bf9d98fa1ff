/*
 * Request body for submitting a batch of defects for one company, each defect carrying its
 * project, text, people and lookup IDs.
 */
using System.Collections.Generic;

namespace LorsaNo.Models.Api
{
    public sealed class SubmitAIGeneratedDefectsRequest
    {
        public int CompanyID { get; set; }
        public int ImportedBy { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<DefectItem> Defects { get; set; } = new();

        public sealed class DefectItem
        {
            public int ProjectID { get; set; }
            public string DefectCode { get; set; } = string.Empty;
            public string Title { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public int CreatedBy { get; set; }
            public int ReportedBy { get; set; }
            public int EnvironmentID { get; set; }
            public int DefectStatusID { get; set; }
            public int DefectSeverityID { get; set; }
            public int DefectPriorityID { get; set; }
            public int DefectReproducibilityID { get; set; }
            public int DefectPhaseID { get; set; }
            /// <summary>
            /// Kept as a string, so the date format is whatever the caller writes; nothing here
            /// parses or checks it.
            /// </summary>
            public string DateReported { get; set; } = string.Empty;
        }
    }
}
