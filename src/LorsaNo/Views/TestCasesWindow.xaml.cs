/*
 * Shows a set of test case records in a grid, lets the user choose a status and priority for each,
 * and posts the rows the user selects to a web API. The constructor takes the company and user IDs
 * from the sign-in session and the project and environment IDs from the view model. It copies the
 * records, fills the status and priority lists from the master data it is given, and defaults
 * missing IDs to the first entry of each list. When the window loads, those same two lists are
 * refilled from the API, and the display names on each record are resolved against them. Submit
 * sends each selected record as its own request and writes the server-assigned ID and code back
 * onto the record.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using LorsaNo.Models;
using System.Text.Json;
using LorsaNo.Models.Api;
using LorsaNo.ViewModels;

namespace LorsaNo.Views
{
    public partial class TestCasesWindow : Window
    {
        /// <summary>
        /// Copy of the records passed to the constructor; both the grid and the submit loop work on
        /// these instances and update them in place.
        /// </summary>
        public ObservableCollection<TestCaseRecord> TestCases { get; }
        /// <summary>
        /// One static client shared by every instance of the window, so calls from several open
        /// windows reuse the same connection pool and base address.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient
        {
            BaseAddress = new Uri(ApiBaseUrl)
        };
        /// <summary>
        /// Item sources for the grid's status and priority choices, filled first by the constructor
        /// and then replaced by the API load.
        /// </summary>
        public ObservableCollection<TestCaseMasterDto> TestCaseStatusList { get; } = new();
        public ObservableCollection<TestCaseMasterDto> TestCasePriorityList { get; } = new();
        private const string ApiBaseUrl = "https://localhost:7281/";
        /// <summary>
        /// A value of 0 stands for "not known": a missing session or selection is turned into 0,
        /// and the API calls check for it before running.
        /// </summary>
        private readonly int _companyId;
        private readonly int _projectId;
        private readonly int _environmentId;
        private readonly int _createdBy;
        public TestCasesWindow(
            IEnumerable<TestCaseRecord> cases,
            TestCaseMasterData masters,
            MainViewModel vm)
        {
            InitializeComponent();

            // Without a signed-in session, both the company and creator IDs become 0, which later
            // stops the master load and blocks submit.
            var session = AppSession.Current.SignIn;
            _companyId = session?.CompanyID ?? 0;
            _createdBy = session?.UserID ?? 0;

            _projectId = vm.SelectedProject?.ProjectID ?? 0;
            _environmentId = vm.SelectedEnvironment?.EnvironmentID ?? 0;

            // A null sequence gives an empty grid rather than an exception.
            TestCases = new ObservableCollection<TestCaseRecord>(cases ?? Array.Empty<TestCaseRecord>());

            // Populate dropdown sources from domain TestCaseMasterData (fallback only)
            TestCaseStatusList.Clear();
            TestCasePriorityList.Clear();

            int? defaultStatusId = null;
            int? defaultPriorityId = null;
            if (masters != null)
            {
                foreach (var s in masters.TestCaseStatus ?? Enumerable.Empty<SimpleItem>())
                {
                    TestCaseStatusList.Add(new TestCaseMasterDto { ID = s.Id, Name = s.Name });
                }

                foreach (var p in masters.TestCasePriority ?? Enumerable.Empty<SimpleItem>())
                {
                    TestCasePriorityList.Add(new TestCaseMasterDto { ID = p.Id, Name = p.Name });
                }
            }

            // An empty list gives null here, and the loop below then leaves the record's ID unset
            // instead of writing null over it.
            defaultStatusId = TestCaseStatusList.FirstOrDefault()?.ID;
            defaultPriorityId = TestCasePriorityList.FirstOrDefault()?.ID;

            // Apply defaults to each record if not already set
            foreach (var tc in TestCases)
            {
                // Only unset IDs are filled, so a status or priority the record already carries is
                // kept.
                if (!tc.TestCaseStatusID.HasValue && defaultStatusId.HasValue)
                    tc.TestCaseStatusID = defaultStatusId;
                if (!tc.TestCasePriorityID.HasValue && defaultPriorityId.HasValue)
                    tc.TestCasePriorityID = defaultPriorityId;
            }

            // The window binds to itself, so the XAML can reach TestCases and both master lists by
            // their property names.
            DataContext = this;
        }

        /// <summary>
        /// Runs after the constructor, so the API lists replace the fallback lists that were
        /// already shown.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Always prefer API-backed masters when the window is shown
            await LoadTestCaseMastersAsync();
        }

        /// <summary>
        /// Loads status/priority master list so user can open the grid and pick (API: GetTestCaseMasters).
        /// </summary>
        private async Task LoadTestCaseMastersAsync()
        {
            // A company ID of 0 means no session, so the call is skipped and the constructor's
            // lists stay in place.
            if (_companyId <= 0)
            {
                return;
            }

            try
            {
                var request = new GetTestCaseMastersRequestDto
                {
                    CompanyID = _companyId
                };

                var masterResponseHttp = await _http.PostAsJsonAsync("LORMETOAgent/LORMETOAgent/GetTestCaseMasters", request);
                var apiResult = await masterResponseHttp.Content.ReadFromJsonAsync<ServiceResponse<GetTestCaseMastersResponseDto>>();

                // A missing body or Data leaves the current lists untouched, so the user still has
                // the fallback choices.
                if (apiResult?.Data == null)
                {
                    return;
                }

                TestCaseStatusList.Clear();
                TestCasePriorityList.Clear();

                foreach (var masterItem in apiResult.Data.TestCaseStatus ?? Enumerable.Empty<TestCaseMasterDto>())
                {
                    TestCaseStatusList.Add(masterItem);
                }

                foreach (var masterItem in apiResult.Data.TestCasePriority ?? Enumerable.Empty<TestCaseMasterDto>())
                {
                    TestCasePriorityList.Add(masterItem);
                }

                // Re-apply defaults to records where missing (e.g. after fallback initially populated)
                foreach (var tc in TestCases)
                {
                    // This assigns even when the list is empty, which leaves the ID as null. A
                    // record that already has an ID keeps it, even if that ID is not in the new
                    // list.
                    if (!tc.TestCaseStatusID.HasValue)
                        tc.TestCaseStatusID = TestCaseStatusList.FirstOrDefault()?.ID;
                    if (!tc.TestCasePriorityID.HasValue)
                        tc.TestCasePriorityID = TestCasePriorityList.FirstOrDefault()?.ID;
                }

                // Bind priority and status names
                foreach (var tc in TestCases)
                {
                    // The constructor never sets the names; they are resolved only here. An ID
                    // with no match in the list gets an empty name.
                    if (tc.TestCasePriorityID.HasValue)
                    {
                        var p = TestCasePriorityList.FirstOrDefault(x => x.ID == tc.TestCasePriorityID.Value);
                        tc.PriorityName = p?.Name ?? string.Empty;
                    }

                    if (tc.TestCaseStatusID.HasValue)
                    {
                        var s = TestCaseStatusList.FirstOrDefault(x => x.ID == tc.TestCaseStatusID.Value);
                        tc.StatusName = s?.Name ?? string.Empty;
                    }
                }

                // Refresh grid so ComboBoxes re-bind to new masters
                TestCasesGrid.Items.Refresh();
            }
            catch (Exception ex)
            {
                // Any failure, including a network error or unreadable JSON, only shows a warning
                // and leaves the lists as they were.
                MessageBox.Show($"Failed to load test case masters: {ex.Message}", "Test Case Masters",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Submits the rows whose checkbox is ticked, one request per record, and then reports the
        /// combined result in a single message.
        /// </summary>
        private async void Submit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The list is taken once, before any request, so rows ticked or unticked during
                // the awaits do not change this run.
                var selected = TestCases.Where(tc => tc.IsSelectedForSubmit).ToList();
                if (selected.Count == 0)
                {
                    MessageBox.Show("Please select at least one test case row to submit.", "Submit Test Cases",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Environment is optional here; BuildSubmitRequest sends a 0 environment as null.
                if (_companyId <= 0 || _projectId <= 0)
                {
                    MessageBox.Show("Company or Project context is missing. Please re-run generation.", "Submit Test Cases",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var confirm = MessageBox.Show(
                    $"Submit {selected.Count} test case(s) to LORMETO_APP_API?",
                    "Confirm Submit",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (confirm != MessageBoxResult.Yes)
                {
                    return;
                }

                var successCount = 0;
                var errors = new List<string>();

                foreach (var tc in selected)
                {
                    try
                    {
                        // A record that fails validation is added to the error list and skipped,
                        // and the loop goes on to the next record.
                        if (string.IsNullOrWhiteSpace(tc.Title))
                        {
                            errors.Add("Title is required for one of the test cases.");
                            continue;
                        }

                        if (tc.Steps == null || tc.Steps.Count == 0)
                        {
                            errors.Add($"Test case '{tc.Title}' has no steps. At least one step is required.");
                            continue;
                        }

                        var request = BuildSubmitRequest(tc);
                        // Requests are awaited one after another, so the records reach the server
                        // in grid order.
                        var httpResp = await _http.PostAsJsonAsync("LORMETOAgent/LORMETOAgent/SubmitAIGeneratedTestCases", request);
                        var raw = await httpResp.Content.ReadAsStringAsync();

                        ServiceResponse<SubmitAIGeneratedTestCaseResponseDto>? parsed = null;
                        try
                        {
                            // The body is read as a string first, so it can still be shown as the
                            // error when it is not valid JSON.
                            parsed = JsonSerializer.Deserialize<ServiceResponse<SubmitAIGeneratedTestCaseResponseDto>>(raw, JsonOptions);
                        }
                        catch
                        {
                            // ignore JSON parse errors and fall back on raw body / HTTP status
                        }

                        // All three conditions must hold. For example, a 200 response whose body
                        // has Success false is treated as a failure.
                        if (httpResp.IsSuccessStatusCode && parsed?.Success == true && parsed.Data != null)
                        {
                            tc.TestCaseID = parsed.Data.TestCaseID;
                            tc.TestCaseCode = parsed.Data.TestCaseCode;
                            // A status the user already chose is kept; the server's status is used
                            // only when the record had none.
                            tc.TestCaseStatusID ??= parsed.Data.TestCaseStatusID;
                            // Unticking the row means that pressing Submit again will not resend a
                            // record that has already been created.
                            tc.IsSelectedForSubmit = false;
                            successCount++;
                        }
                        else
                        {
                            // The error falls back step by step: the API message, then the trimmed
                            // raw body, then the status line, for example "HTTP 500 - Internal
                            // Server Error".
                            var errorMessage = parsed?.Message ?? string.Empty;

                            if (string.IsNullOrWhiteSpace(errorMessage))
                            {
                                if (!string.IsNullOrWhiteSpace(raw))
                                {
                                    errorMessage = raw.Trim();
                                }
                                else
                                {
                                    errorMessage = $"HTTP {(int)httpResp.StatusCode} - {httpResp.ReasonPhrase}";
                                }
                            }

                            errors.Add(errorMessage);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception for one record is recorded and does not stop the remaining
                        // records.
                        errors.Add(ex.Message);
                    }
                }

                // Only the first five errors are listed. For example, with 8 selected, 2 succeed
                // and 6 fail, the message reports 2 and shows 5 of the errors.
                var msg = $"Successfully submitted {successCount} test case(s).";
                if (errors.Count > 0)
                {
                    msg += Environment.NewLine + Environment.NewLine +
                           "Some errors occurred:" + Environment.NewLine +
                           string.Join(Environment.NewLine, errors.Take(5));
                }

                MessageBox.Show(msg, "Submit Test Cases", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error while submitting test cases: {ex.Message}", "Submit Test Cases",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Maps a record to the submit request. A missing owner falls back to the signed-in user,
        /// and a missing component becomes 0.
        /// </summary>
        private SubmitAIGeneratedTestCasesRequest BuildSubmitRequest(TestCaseRecord tc)
        {
            return new SubmitAIGeneratedTestCasesRequest
            {
                CompanyID = _companyId,
                ProjectID = _projectId,
                EnvironmentID = _environmentId == 0 ? null : _environmentId,
                ComponentID = tc.ComponentID ?? 0,
                Title = tc.Title ?? string.Empty,
                Description = tc.Description ?? string.Empty,
                Preconditions = tc.Preconditions ?? string.Empty,
                Postconditions = tc.Postconditions ?? string.Empty,
                OwnerUserID = tc.OwnerUserID ?? _createdBy,
                AssignedTo = tc.AssignedTo,
                EstimatedDurationSecs = tc.EstimatedDurationSecs,
                TestCasePriorityID = tc.TestCasePriorityID,
                TestCaseStatusID = tc.TestCaseStatusID,
                AutomationStatusID = tc.AutomationStatusID,
                CreatedBy = _createdBy,
                Steps = tc.Steps?.Select(s => new SubmitAIGeneratedTestCaseStepRequest
                {
                    StepNo = s.StepNo,
                    Action = s.Action,
                    ExpectedResult = s.ExpectedResult,
                    TestData = s.TestData,
                    Notes = s.Notes
                }).ToList() ?? new List<SubmitAIGeneratedTestCaseStepRequest>()
            };
        }

        /// <summary>
        /// Case-insensitive matching lets camelCase JSON from the API fill the PascalCase response
        /// properties.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Shows the steps of the row whose button was clicked; the button's DataContext is that
        /// row's record.
        /// </summary>
        private void ViewSteps_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            if (btn.DataContext is not TestCaseRecord tc) return;

            if (tc.Steps == null || tc.Steps.Count == 0)
            {
                // Clearing the source keeps steps from a row clicked earlier from staying on
                // screen.
                StepsRepeater.ItemsSource = null;
                return;
            }

            // The steps are sorted into a new list, so the record's own step order does not
            // change; steps with the same number keep their original order.
            StepsRepeater.ItemsSource = tc.Steps
                .OrderBy(s => s.StepNo)
                .ToList();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }

    /// <summary>
    /// Master list item for test case status / priority.
    /// </summary>
    public sealed class TestCaseMasterDto
    {
        /// <summary>
        /// For list items from the API, this is filled by case-insensitive JSON matching. The
        /// constructor fills it from the SimpleItem Id.
        /// </summary>
        public int ID { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
