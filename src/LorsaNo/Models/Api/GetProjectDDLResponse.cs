/*
 * Carries one project entry for a dropdown and builds its display text: a non-blank Text wins,
 * else code and name are joined and trimmed, else a placeholder.
 */
using System;

namespace LorsaNo.Models.Api
{
    public sealed class GetProjectDDLResponse
    {
        public int ProjectID { get; set; }
        public string ProjectCode { get; set; } = "";
        public string ProjectName { get; set; } = "";
        public string Text { get; set; } = "";
        public override string ToString()
        {
            if (!string.IsNullOrWhiteSpace(Text))
                return Text;

            // Code "P1" with a blank name gives "P1".
            if (!string.IsNullOrWhiteSpace(ProjectCode) || !string.IsNullOrWhiteSpace(ProjectName))
                return $"{ProjectCode} {ProjectName}".Trim();

            return "Select Project";
        }
    }
}
