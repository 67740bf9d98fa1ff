/*
 * Defect as sent or received in JSON, with each property pinned to a camelCase name so
 * serialization does not depend on the serializer's naming policy.
 */
using System.Text.Json.Serialization;

namespace LorsaNo.Models
{
    public sealed class DefectRecord
    {
        [JsonPropertyName("projectID")]
        public int ProjectID { get; set; }

        [JsonPropertyName("defectCode")]
        public string DefectCode { get; set; } = "";

        [JsonPropertyName("title")]
        public string Title { get; set; } = "";

        [JsonPropertyName("description")]
        public string Description { get; set; } = "";

        [JsonPropertyName("createdBy")]
        public int CreatedBy { get; set; }

        [JsonPropertyName("reportedBy")]
        public int ReportedBy { get; set; }

        [JsonPropertyName("environmentID")]
        public int EnvironmentID { get; set; }

        /// <summary>
        /// These lookup IDs pair with the lists in DefectMasterData, whose StatusName and StatusId
        /// style helpers turn an ID into a name and back.
        /// </summary>
        [JsonPropertyName("defectStatusID")]
        public int DefectStatusID { get; set; }

        [JsonPropertyName("defectSeverityID")]
        public int DefectSeverityID { get; set; }

        [JsonPropertyName("defectPriorityID")]
        public int DefectPriorityID { get; set; }

        [JsonPropertyName("defectReproducibilityID")]
        public int DefectReproducibilityID { get; set; }

        [JsonPropertyName("defectPhaseID")]
        public int DefectPhaseID { get; set; }

        /// <summary>
        /// A plain string; no date format is enforced.
        /// </summary>
        [JsonPropertyName("dateReported")]
        public string DateReported { get; set; } = "";
    }
}
