/*
 * Shows AI-generated defects in a grid and submits them to the server. The constructor turns each
 * DefectRecord into a DefectRow, stamping it with the project, environment, creator and reporter
 * IDs supplied by the caller and looking up display names in the optional master data. Reported
 * dates are reformatted as dd-MMM-yyyy for display. Submit_Click maps the rows back into a
 * SubmitAIGeneratedDefectsRequest, takes company and importer from the signed-in session, converts
 * the display date to yyyy-MM-dd, and posts JSON to the defects endpoint. It then reports inserted
 * and skipped counts and the first error; every failure path ends in a message box, and the window
 * stays open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using LorsaNo.Models;
using LorsaNo.Models.Api;

namespace LorsaNo.Views
{
    public partial class DefectsWindow : Window
    {
        /// <summary>
        /// Null when the caller's master fetch failed or was skipped; rows then show empty names
        /// but keep their IDs.
        /// </summary>
        private readonly DefectMasterData? _masters;
        public int ProjectID { get; }
        public int EnvironmentID { get; }
        public int CreatedBy { get; }
        public int ReportedBy { get; }
        /// <summary>
        /// The trailing slash on BaseAddress makes the relative path in Submit_Click, which has no
        /// leading slash, append to it.
        /// </summary>
        private static readonly HttpClient _http = new()
        {
            BaseAddress = new Uri("https://localhost:7281/")
        };
        private static readonly JsonSerializerOptions _jsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };
        /// <summary>
        /// An ObservableCollection lets the grid pick up rows added after ItemsSource is set.
        /// </summary>
        public ObservableCollection<DefectRow> Rows { get; } = new();

        public DefectsWindow(IEnumerable<DefectRecord> defects,
                             DefectMasterData? masters,
                             int projectId,
                             int environmentId,
                             int createdBy,
                             int reportedBy)
        {
            InitializeComponent();
            ProjectID = projectId;
            EnvironmentID = environmentId;
            CreatedBy = createdBy;
            ReportedBy = reportedBy;
            DataContext = this;
            _masters = masters;
            GridDefects.ItemsSource = Rows;

            // CreateRow reads the ID properties assigned above, so they must be set first; a null
            // sequence leaves an empty grid.
            foreach (var d in defects ?? Enumerable.Empty<DefectRecord>())
                Rows.Add(CreateRow(d));
        }

        /// <summary>
        /// An ID of 0 or less skips its lookup and leaves that name empty, but the ID itself is
        /// still copied. For example, severity ID 3 with masters present shows SeverityName(3),
        /// while severity ID 0 shows "".
        /// </summary>
        private DefectRow CreateRow(DefectRecord d)
        {
            // Resolve names & IDs (all optional)
            string status = string.Empty, severity = string.Empty, priority = string.Empty,
                   repro = string.Empty, phase = string.Empty;

            if (_masters != null)
            {
                if (d.DefectStatusID > 0) status = _masters.StatusName(d.DefectStatusID);
                if (d.DefectSeverityID > 0) severity = _masters.SeverityName(d.DefectSeverityID);
                if (d.DefectPriorityID > 0) priority = _masters.PriorityName(d.DefectPriorityID);
                if (d.DefectReproducibilityID > 0) repro = _masters.ReproducibilityName(d.DefectReproducibilityID);
                if (d.DefectPhaseID > 0) phase = _masters.PhaseName(d.DefectPhaseID);
            }

            return new DefectRow
            {
                DefectCode = d.DefectCode,
                ProjectID = ProjectID,
                Title = d.Title,
                Description = d.Description,
                FormattedDateReported = FormatDate(d.DateReported),
                CreatedBy = CreatedBy,
                ReportedBy = ReportedBy,

                // optional environment
                EnvironmentID = EnvironmentID,

                // display names
                Status = status,
                Severity = severity,
                Priority = priority,
                Reproducibility = repro,
                Phase = phase,

                // IDs
                DefectStatusID = d.DefectStatusID,
                DefectSeverityID = d.DefectSeverityID,
                DefectPriorityID = d.DefectPriorityID,
                DefectReproducibilityID = d.DefectReproducibilityID,
                DefectPhaseID = d.DefectPhaseID
            };
        }

        /// <summary>
        /// Tries the exact patterns in listed order, then a general invariant-culture parse, and
        /// otherwise returns the text unchanged; null fails both parses and comes back as null.
        /// Because "dd/MM/yyyy" precedes "M/d/yyyy", a slash date whose first two parts are both 12
        /// or less is read day-first. Any match is rewritten with an English month abbreviation,
        /// e.g. a "yyyy-MM-dd" input becomes "dd-MMM-yyyy".
        /// </summary>
        private static string FormatDate(string? input)
        {
            if (DateTime.TryParseExact(
                    input,
                    new[] { "dd-MM-yyyy", "d-M-yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "M/d/yyyy", "dd-MMM-yyyy" },
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeLocal,
                    out var dt))
            {
                return dt.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
            }

            if (DateTime.TryParse(input, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeLocal, out dt))
            {
                return dt.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
            }

            return input;
        }

        /// <summary>
        /// Parses the dd-MMM-yyyy display text back with the invariant culture; text that was never
        /// reformatted and still fails to parse is sent as is.
        /// </summary>
        private static string NormalizeDateForApi(string? dateText)
        {
            if (DateTime.TryParse(dateText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dt))
                return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return dateText;
        }

        // Grid button handler (from your XAML: Click="Submit_Click")
        private async void Submit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With an empty grid, the submit stops here and makes no request.
                if (Rows == null || Rows.Count == 0)
                {
                    MessageBox.Show("There are no defects to submit.", "Submit Defects",
                                    MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // We require CompanyID & ImportedBy
                var session = AppSession.Current.SignIn;
                // Both the company ID and the user ID must be positive, because they fill
                // CompanyID and ImportedBy in the request.
                if (session == null || session.CompanyID <= 0 || session.UserID <= 0)
                {
                    MessageBox.Show("Sign-in information is missing. Please sign in again.",
                                    "Submit Defects", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var request = new SubmitAIGeneratedDefectsRequest
                {
                    CompanyID = session.CompanyID,
                    ImportedBy = session.UserID
                };

                // Each row becomes one item in grid order; the server's error Index refers to this
                // order.
                foreach (var row in Rows)
                {
                    request.Defects.Add(new SubmitAIGeneratedDefectsRequest.DefectItem
                    {
                        DefectCode = row.DefectCode,
                        ProjectID = row.ProjectID,
                        Title = row.Title,
                        Description = row.Description,
                        DateReported = NormalizeDateForApi(row.FormattedDateReported),
                        CreatedBy = row.CreatedBy,
                        ReportedBy = row.ReportedBy,

                        // optional environment
                        EnvironmentID = row.EnvironmentID,

                        // IDs from masters (selected from UI)
                        DefectStatusID = row.DefectStatusID,
                        DefectSeverityID = row.DefectSeverityID,
                        DefectPriorityID = row.DefectPriorityID,
                        DefectReproducibilityID = row.DefectReproducibilityID,
                        DefectPhaseID = row.DefectPhaseID
                    });
                }

                // Serialize
                var jsonOptions = new JsonSerializerOptions
                {
                    PropertyNamingPolicy = null // keep PascalCase to match DTO properties
                };

                // A null naming policy keeps the property names exactly as declared on the request
                // types.
                var json = JsonSerializer.Serialize(request, jsonOptions);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");

                // Adjust path if your controller has route prefix
                var httpResponse = await _http.PostAsync("LORMETO/Defects/SubmitAIGeneratedDefects", content);
                // The body is read before the status check so it can be shown when the submit
                // fails.
                var body = await httpResponse.Content.ReadAsStringAsync();

                ServiceResponse<SubmitAIGeneratedDefectsResponse>? serviceResponse = null;

                try
                {
                    // Deserialization errors are swallowed here; serviceResponse stays null and
                    // the check below reports the raw body.
                    serviceResponse = JsonSerializer.Deserialize<
                        ServiceResponse<SubmitAIGeneratedDefectsResponse>>(body, _jsonOptions);
                }
                catch
                {
                    // If server returned non-JSON (e.g., 500 HTML), we'll handle below
                }

                // An HTTP error status or an unreadable body shows the status code along with the
                // raw response text.
                if (!httpResponse.IsSuccessStatusCode || serviceResponse == null)
                {
                    MessageBox.Show(
                        $"Failed to submit defects. HTTP {(int)httpResponse.StatusCode}.\n\n{body}",
                        "Submit Defects", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // A readable response that reports failure shows the server's message, or a
                // default text when the message is null.
                if (!serviceResponse.Success || serviceResponse.Data == null)
                {
                    MessageBox.Show(serviceResponse.Message ?? "Submit failed.",
                        "Submit Defects", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var summary = serviceResponse.Data;
                var msg = $"AI-generated defects submitted.\n\n" +
                          $"Inserted: {summary.Inserted}\n" +
                          $"Skipped:  {summary.Skipped}";

                // Only the first error is listed; Index is zero-based, so Index 0 is shown as row
                // 1.
                if (summary.Errors != null && summary.Errors.Count > 0)
                {
                    var first = summary.Errors[0];
                    msg += $"\n\nFirst error at row {first.Index + 1}: {first.Message}";
                }

                MessageBox.Show(msg, "Submit Defects", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unexpected error while submitting defects: " + ex.Message,
                    "Submit Defects", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)     // XAML: Click="Close_Click"
        {
            Close();
        }

        /// <summary>
        /// Each value is fixed once CreateRow builds the row; Submit_Click reads the IDs back from
        /// here, while the name properties serve only for display.
        /// </summary>
        public sealed class DefectRow
        {
            public string DefectCode { get; init; } = "";
            public int ProjectID { get; init; }
            public string Title { get; init; } = "";
            public string Description { get; init; } = "";
            public string FormattedDateReported { get; init; } = "";
            public int CreatedBy { get; init; }
            public int ReportedBy { get; init; }

            public int EnvironmentID { get; init; }

            // IDs
            public int DefectStatusID { get; init; }
            public int DefectSeverityID { get; init; }
            public int DefectPriorityID { get; init; }
            public int DefectReproducibilityID { get; init; }
            public int DefectPhaseID { get; init; }

            // Display
            public string Status { get; init; } = "";
            public string Severity { get; init; } = "";
            public string Priority { get; init; } = "";
            public string Reproducibility { get; init; } = "";
            public string Phase { get; init; } = "";
        }
    }
}
