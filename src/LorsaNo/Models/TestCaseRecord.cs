/*
 * Carries one test case's IDs, text fields, lookup IDs and display names, along with its ordered
 * steps. Strings and the Steps list start non-null, so callers can read them or add steps without
 * null checks.
 */
using System.Collections.Generic;

public sealed class TestCaseRecord
    {
        /// <summary>
        /// Nullable, unlike CompanyID and ProjectID, which default to 0 when not set.
        /// </summary>
        public int? TestCaseID { get; set; }
        public int CompanyID { get; set; }
        public int ProjectID { get; set; }
        public int? ComponentID { get; set; }
        public int? EnvironmentID { get; set; }
        public string TestCaseCode { get; set; } = "";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string Preconditions { get; set; } = "";
        public string Postconditions { get; set; } = "";
        public int? TestCasePriorityID { get; set; }
        public int? TestCaseStatusID { get; set; }
        public int? AutomationStatusID { get; set; }
        public int? OwnerUserID { get; set; }
        public int? AssignedTo { get; set; }
        public int? EstimatedDurationSecs { get; set; }

        public string PriorityName { get; set; } = string.Empty;
        public string StatusName { get; set; } = string.Empty;
        public bool IsSelectedForSubmit { get; set; }
        public List<TestCaseStepRecord> Steps { get; set; } = new();
    }

    /// <summary>
    /// One step of a test case: StepID and StepNo stay null unless set, Action and ExpectedResult
    /// start empty, and TestData and Notes may remain null.
    /// </summary>
    public sealed class TestCaseStepRecord
    {
        public int? StepID { get; set; }
        public int? StepNo { get; set; }
        public string Action { get; set; } = "";
        public string ExpectedResult { get; set; } = "";
        public string? TestData { get; set; }
        public string? Notes { get; set; }
    }
