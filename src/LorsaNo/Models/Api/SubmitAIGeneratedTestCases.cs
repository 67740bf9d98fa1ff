/*
 * Request and response shapes for submitting one AI-generated test case: the request carries
 * company, project and optional classification IDs, text fields, an author and a list of steps,
 * and the response returns the created case's ID, code and status ID. Text fields default to empty
 * strings and lists to empty collections, so a newly constructed object has no null strings or
 * lists apart from the optional step fields.
 */
using System.Collections.Generic;

namespace LorsaNo.Views
{
    /// <summary>
    /// Has the same properties and defaults as SubmitAIGeneratedTestCaseStepRequest, which is the
    /// type the request's Steps list holds.
    /// </summary>
    public sealed class SubmitAIGeneratedTestCaseStepDto
    {
        public int? StepNo { get; set; }
        public string Action { get; set; } = string.Empty;
        public string ExpectedResult { get; set; } = string.Empty;
        public string? TestData { get; set; }
        public string? Notes { get; set; }
    }

    public sealed class SubmitAIGeneratedTestCasesRequest
    {
        public int CompanyID { get; set; }
        public int ProjectID { get; set; }
        public int? ComponentID { get; set; }
        public int? EnvironmentID { get; set; }

        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Preconditions { get; set; } = string.Empty;
        public string Postconditions { get; set; } = string.Empty;

        public int? OwnerUserID { get; set; }
        public int? AssignedTo { get; set; }
        public int? EstimatedDurationSecs { get; set; }

        public int? TestCasePriorityID { get; set; }
        public int? TestCaseStatusID { get; set; }
        public int? AutomationStatusID { get; set; }

        /// <summary>
        /// Non-nullable, so it reads 0 when not set.
        /// </summary>
        public int CreatedBy { get; set; }

        public List<SubmitAIGeneratedTestCaseStepRequest> Steps { get; set; } = new();
    }

    public sealed class SubmitAIGeneratedTestCaseStepRequest
    {
        public int? StepNo { get; set; }
        public string Action { get; set; } = string.Empty;
        public string ExpectedResult { get; set; } = string.Empty;
        public string? TestData { get; set; }
        public string? Notes { get; set; }
    }

    public sealed class SubmitAIGeneratedTestCaseResponseDto
    {
        public int TestCaseID { get; set; }
        public string TestCaseCode { get; set; } = string.Empty;
        public int? TestCaseStatusID { get; set; }
    }
}
