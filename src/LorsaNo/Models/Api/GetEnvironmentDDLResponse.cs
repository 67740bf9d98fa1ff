/*
 * Holds one environment's ID, code and name plus display text, and picks a label when turned into
 * a string.
 */
using System.Text.Json.Serialization;

public sealed class GetEnvironmentDDLResponse
    {
        public int EnvironmentID { get; set; }
        public string EnvironmentCode { get; set; } = "";
        public string EnvironmentName { get; set; } = "";

        public string Text { get; set; } = "";

        public override string ToString()
        {
            // Use Text if available, otherwise fallback.
            if (!string.IsNullOrWhiteSpace(Text)) return Text;

            // A blank code with name "Dev" yields " Dev", which trims to "Dev"; if all three
            // strings are blank, the placeholder is returned.
            if (!string.IsNullOrWhiteSpace(EnvironmentCode) || !string.IsNullOrWhiteSpace(EnvironmentName))
                return $"{EnvironmentCode} {EnvironmentName}".Trim();

            return "Select Environment";
        }
    }
