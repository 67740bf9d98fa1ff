/*
 * Result of a batch submission: counts of inserted and skipped rows, IDs of created defects, and
 * per-row errors tied to a row by Index.
 */
using System.Collections.Generic;

namespace LorsaNo.Models.Api
{
    public sealed class SubmitAIGeneratedDefectsResponse
    {
        public int Inserted { get; set; }
        public int Skipped { get; set; }
        public List<int> DefectIDs { get; set; } = new();
        public List<RowError> Errors { get; set; } = new();

        public sealed class RowError
        {
            public int Index { get; set; }
            public string Message { get; set; } = string.Empty;
        }
    }
}
