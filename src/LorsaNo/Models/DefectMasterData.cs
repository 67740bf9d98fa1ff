/*
 * Holds the five defect lookup lists and converts between an item's ID and its name in each, so
 * display text and stored IDs can be swapped either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorsaNo.Models
{
    public sealed class DefectMasterData
    {
        public List<SimpleItem> DefectStatuses { get; set; } = new();
        public List<SimpleItem> DefectSeverities { get; set; } = new();
        public List<SimpleItem> DefectPriorities { get; set; } = new();
        public List<SimpleItem> DefectReproducibilities { get; set; } = new();
        public List<SimpleItem> DefectPhases { get; set; } = new();

        public string StatusName(int id) => FindName(DefectStatuses, id);
        public string SeverityName(int id) => FindName(DefectSeverities, id);
        public string PriorityName(int id) => FindName(DefectPriorities, id);
        public string ReproducibilityName(int id) => FindName(DefectReproducibilities, id);
        public string PhaseName(int id) => FindName(DefectPhases, id);

        public int StatusId(string? name) => FindId(DefectStatuses, name);
        public int SeverityId(string? name) => FindId(DefectSeverities, name);
        public int PriorityId(string? name) => FindId(DefectPriorities, name);
        public int ReproducibilityId(string? name) => FindId(DefectReproducibilities, name);
        public int PhaseId(string? name) => FindId(DefectPhases, name);

        private static string FindName(List<SimpleItem> list, int id)
            => list.FirstOrDefault(x => x.Id == id)?.Name ?? string.Empty;

        private static int FindId(List<SimpleItem> list, string? name)
        {
            // Null or blank names map to 0; otherwise the trimmed name is matched ordinal
            // case-insensitively, so " high " finds "High", and no match also gives 0.
            if (string.IsNullOrWhiteSpace(name)) return 0;
            var norm = name.Trim();
            return list.FirstOrDefault(x =>
                string.Equals(x.Name, norm, StringComparison.OrdinalIgnoreCase))?.Id ?? 0;
        }
    }
}
