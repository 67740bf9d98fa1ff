/*
 * Holds test case status and priority lookup lists and converts between IDs and names in each.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorsaNo.Models
{
    public sealed class TestCaseMasterData
    {
        public List<SimpleItem> TestCaseStatus { get; set; } = new();
        public List<SimpleItem> TestCasePriority { get; set; } = new();

        // ID <-> Name value helpers
        public string StatusName(int id) => FindName(TestCaseStatus, id);
        public string PriorityName(int id) => FindName(TestCasePriority, id);

        public int StatusId(string? name) => FindId(TestCaseStatus, name);
        public int PriorityId(string? name) => FindId(TestCasePriority, name);


        /// <summary>
        /// The first item with the ID wins, so duplicate IDs show the first name; an unknown ID
        /// gives an empty string.
        /// </summary>
        private static string FindName(List<SimpleItem> list, int id)
            => list.FirstOrDefault(x => x.Id == id)?.Name ?? string.Empty;

        /// <summary>
        /// Null or blank names give 0; others are trimmed and matched case-insensitively, so "open
        /// " finds "Open"; no match also gives 0.
        /// </summary>
        private static int FindId(List<SimpleItem> list, string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return 0;
            var norm = name.Trim();
            return list.FirstOrDefault(x =>
                string.Equals(x.Name, norm, StringComparison.OrdinalIgnoreCase))?.Id ?? 0;
        }
    }
}
