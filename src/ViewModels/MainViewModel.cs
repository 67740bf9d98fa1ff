/*
 * Backs a WPF window that scans a chosen repository folder into a file tree, sends the checked
 * files with a user prompt to an OpenAI-backed defect or test-case generator, and fills project
 * and environment drop-downs from the web API. Each generation run clears its result collection
 * and gathers the distinct selected files. It loads per-company master data when the session has a
 * CompanyID, then calls the generator under a seven-minute token, fills the collection and raises
 * an event with a snapshot. IsBusy is the shared gate: its setter re-queries every command's
 * CanExecute and starts or stops a timer that animates a "Working" line under the log.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using LorsaNo.Models;
using LorsaNo.Models.Api;
using LorsaNo.Services;
using LorsaNo.Utils;
using MessageBox = System.Windows.MessageBox;

namespace LorsaNo.ViewModels
{
    public sealed class MainViewModel : INotifyPropertyChanged
    {
        // Create these once (e.g., fields or a static HttpClientFactory)
        private readonly OpenAiDefectService _defectService;
        private readonly OpenAiTestCaseService _testCaseService;
        private readonly TestCaseMasterDataService _testCaseMasterService;
        /// <summary>
        /// Ticks every 500 ms on the dispatcher thread, and runs only between IsBusy turning true
        /// and turning false.
        /// </summary>
        private readonly DispatcherTimer _loadingTimer;
        /// <summary>
        /// Stays in the range 0 to 2; the number of dots shown is this value plus one.
        /// </summary>
        private int _loadingDots;
        
        private const string ApiBaseUrl = "https://localhost:7281/"; // change if needed

        private readonly MasterDataService _masterService;

        private bool _isBusy;
        /// <summary>
        /// Both events receive a ToList copy taken after the collection is filled, so a later run's
        /// Clear does not empty the list a handler was given.
        /// </summary>
        public event Action<IReadOnlyList<DefectRecord>> DefectsGenerated;
        public event Action<IReadOnlyList<TestCaseRecord>> TestCasesGenerated;


        public MainViewModel()
        {
            // Progress<string> captures the current SynchronizationContext when it is created, so
            // when the view model is built on the UI thread, the services' log messages are posted
            // back to that thread before reaching AppendLog.
            _defectService = new OpenAiDefectService(logger: new Progress<string>(AppendLog));
            _testCaseService = new OpenAiTestCaseService(logger: new Progress<string>(AppendLog));
            _masterService = new MasterDataService(ApiBaseUrl);
            _testCaseMasterService = new TestCaseMasterDataService(ApiBaseUrl);
            _loadingTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            _loadingTimer.Tick += (s, e) => UpdateLoadingSuffix();

            // The wrapper shares _testCases, so adds and clears made through the private field
            // raise change notifications for anything bound to TestCases.
            TestCases = new ReadOnlyObservableCollection<TestCaseRecord>(_testCases);

            // These CanExecute predicates are re-queried through RaiseCanExecuteChanged, which the
            // shown code calls in the IsBusy and RepoPath setters and in LoadTree's finally block.
            BrowseCommand = new RelayCommand(_ => BrowseFolder(), _ => !IsBusy);
            LoadCommand = new RelayCommand(_ => LoadTree(), _ => !IsBusy && !string.IsNullOrWhiteSpace(RepoPath));
            // Exceptions in both generation runs are caught inside AnalyzeAsync and
            // TC_AnalyzeAsync and reported by dialog and log.
            AnalyzeCommand = new RelayCommand(async _ => await AnalyzeAsync(), _ => !IsBusy && Roots.Any());
            TC_AnalyzeCommand = new RelayCommand(async _ => await TC_AnalyzeAsync(), _ => !IsBusy && Roots.Any());
        }
        public string LogOutput
        {
            get => _logOutput;
            set
            {
                if (_logOutput == value) return;
                _logOutput = value;
                OnPropertyChanged(nameof(LogOutput));
                OnPropertyChanged(nameof(FullLogText)); // so the control updates
            }
        }
        private readonly RepositoryScanner _scanner = new RepositoryScanner();

        private string _logOutput = string.Empty;
        private string _loadingSuffix = string.Empty;
        /// <summary>
        /// Read-only combination for display. With log "A" and suffix "Working .." it returns "A",
        /// a newline, then "Working .."; when either part is empty, the other is returned as is.
        /// </summary>
        public string FullLogText
        {
            get
            {
                // Combine the base log + current loading indicator line
                if (string.IsNullOrEmpty(_loadingSuffix))
                    return _logOutput;

                if (string.IsNullOrEmpty(_logOutput))
                    return _loadingSuffix;

                return _logOutput + Environment.NewLine + _loadingSuffix;
            }
           
        }
        /// <summary>
        /// Used only by the project and environment drop-down loads. The base URL keeps its
        /// trailing slash, so the relative "LORMETO/..." paths are appended after it.
        /// </summary>
        private readonly HttpClient _http = new HttpClient
        {
            BaseAddress = new Uri(ApiBaseUrl) // Your API base
        };
      
        /// <summary>
        /// Null when there is no CompanyID or the master fetch failed; AnalyzeAsync passes it to
        /// the defect service either way.
        /// </summary>
        public DefectMasterData DefectMasters { get; private set; }
        public TestCaseMasterData TestCaseMasters { get; private set; }
        public ObservableCollection<FileNode> Roots { get; } = new ObservableCollection<FileNode>();
        public ObservableCollection<DefectRecord> Defects { get; } = new ObservableCollection<DefectRecord>();

        // KEEP a mutable collection for adding items
        private readonly ObservableCollection<TestCaseRecord> _testCases =
            new ObservableCollection<TestCaseRecord>();

        // EXPOSE a read-only view to the UI
        public ReadOnlyObservableCollection<TestCaseRecord> TestCases { get; }

        private string _repoPath = "";
        public string RepoPath
        {
            get => _repoPath;
            // There is no equality check, so every assignment notifies and re-queries LoadCommand,
            // even when the path is unchanged.
            set { _repoPath = value; OnPropertyChanged(nameof(RepoPath)); LoadCommand?.RaiseCanExecuteChanged(); }
        }

        // Dynamic Projects from API
        public ObservableCollection<GetProjectDDLResponse> Projects { get; } = new ObservableCollection<GetProjectDDLResponse>();

        
        private GetProjectDDLResponse _selectedProject;
        public GetProjectDDLResponse SelectedProject
        {
            get => _selectedProject;
            set
            {
                // SetField returns true only on a change, so reselecting the same item does not
                // reload. The returned task is not awaited: the setter returns at once, and
                // LoadEnvironmentDDLAsync catches its own errors and drops replies that arrive
                // after the project has changed again.
                if (SetField(ref _selectedProject, value))
                    LoadEnvironmentDDLAsync();  // Load environments whenever project changes
            }
        }

        // Dynamic Environments from API
        public ObservableCollection<GetEnvironmentDDLResponse> Environments { get; } = new ObservableCollection<GetEnvironmentDDLResponse>();

        
        private GetEnvironmentDDLResponse _selectedEnvironment;
        public GetEnvironmentDDLResponse SelectedEnvironment
        {
            get => _selectedEnvironment;
            set => SetField(ref _selectedEnvironment, value);
        }

        private string _status = "Ready";
        public string Status { get => _status; set { _status = value; OnPropertyChanged(nameof(Status)); } }

        public RelayCommand BrowseCommand { get; }
        public RelayCommand LoadCommand { get; }
        public RelayCommand AnalyzeCommand { get; }
        public RelayCommand TC_AnalyzeCommand { get; }

        private string _prompt = "";
        public string Prompt
        {
            get => _prompt;
            set { _prompt = value; OnPropertyChanged(nameof(Prompt)); }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private bool SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // Uses EqualityComparer<T>.Default, so types without their own Equals are compared by
            // reference.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy == value) return;
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));

                BrowseCommand?.RaiseCanExecuteChanged();
                LoadCommand?.RaiseCanExecuteChanged();
                AnalyzeCommand?.RaiseCanExecuteChanged();
                TC_AnalyzeCommand?.RaiseCanExecuteChanged();

                // The first frame appears at once; the timer's first tick comes 500 ms later.
                if (_isBusy)
                {
                    _loadingDots = 0;
                    _loadingSuffix = "Working.";
                    OnPropertyChanged(nameof(FullLogText));
                    _loadingTimer.Start();
                }
                else
                {
                    _loadingTimer.Stop();
                    _loadingSuffix = string.Empty;
                    OnPropertyChanged(nameof(FullLogText));
                }
            }
        }
        private void UpdateLoadingSuffix()
        {
            // Drops a tick that was already queued when IsBusy turned false.
            if (!IsBusy)
                return;

            // cycle 1 → 2 → 3 dots
            _loadingDots = (_loadingDots + 1) % 3;
            var dots = new string('.', _loadingDots + 1);
            _loadingSuffix = $"Working {dots}";

            OnPropertyChanged(nameof(FullLogText));
        }
        private void BrowseFolder()
        {
            using (var dlg = new FolderBrowserDialog
            {
                Description = "Select repository folder",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = false
            })
            {
                var result = dlg.ShowDialog();
                if (result == DialogResult.OK)
                {
                    // Trimmed to drop stray whitespace. The chosen folder is loaded straight away,
                    // so Load need not be pressed after browsing.
                    RepoPath = dlg.SelectedPath?.Trim();
                    LoadTree(); 

                }
            }
        }

        private void LoadTree()
        {
            try
            {
                // This check runs before IsBusy is set. The finally block still runs on this early
                // return; it leaves IsBusy false and re-queries the commands.
                if (string.IsNullOrWhiteSpace(RepoPath) || !Directory.Exists(RepoPath))
                {
                    Status = "Path invalid or not found.";
                    return;
                }
                IsBusy = true;

                // Scan runs synchronously on the calling thread, and Roots is rebuilt from
                // scratch, so the previous nodes are discarded.
                Roots.Clear();
                foreach (var r in _scanner.Scan(RepoPath))
                    Roots.Add(r);

                // An empty result is not treated as an error; the message points at the scanner's
                // ignore filters.
                Status = Roots.Any() ? $"Loaded: {RepoPath}" : "No files found (check ignore filters).";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to load repository:\n" + ex.Message, "Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                Status = "Load failed.";
            }
            finally
            {
                IsBusy = false;
                // Called explicitly because Roots has changed and IsBusy may already have been
                // false, in which case its setter raises nothing.
                BrowseCommand?.RaiseCanExecuteChanged();
                LoadCommand?.RaiseCanExecuteChanged();
                AnalyzeCommand?.RaiseCanExecuteChanged();
                TC_AnalyzeCommand?.RaiseCanExecuteChanged();
            }
        }


        private async Task AnalyzeAsync()
        {
            IsBusy = true;
            Status = "Analyzing with OpenAI...";
            // Cleared up front, so a failed or aborted run shows no defects from the previous run.
            Defects.Clear();

            AppendLog("===== Generate Defects started =====");

            try
            {
                // Distinct removes files that appear under more than one root, using the default
                // equality of the items EnumerateSelectedFiles yields.
                var selectedFiles = Roots.SelectMany(r => _scanner.EnumerateSelectedFiles(r))
                                         .Distinct()
                                         .ToList();

                AppendLog($"Selected {selectedFiles.Count} file(s) from tree.");

                if (selectedFiles.Count == 0)
                {
                    Status = "No files selected.";
                    AppendLog("No files selected – aborting.");
                    IsBusy = false;
                    return;
                }

                Status = $"Sending {selectedFiles.Count} file(s) to OpenAI…";
                AppendLog(Status);

                // One seven-minute budget covers both the master fetch and the OpenAI call; the
                // using declaration disposes it when the try block exits.
                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(7));

                // Load masters
                var companyId = AppSession.Current.SignIn?.CompanyID ?? 0;
                if (companyId > 0)
                {
                    // A failed master fetch is logged and is not fatal; analysis still runs with
                    // null masters. Because MasterDataService caches per company, later runs for
                    // the same company skip the HTTP call.
                    try
                    {
                        DefectMasters = await _masterService.EnsureForCompanyAsync(companyId, cts.Token);
                        AppendLog($"Loaded defect masters for CompanyID={companyId}.");
                    }
                    catch (Exception ex)
                    {
                        DefectMasters = null;
                        AppendLog("Failed to load defect masters: " + ex.Message);
                    }
                }
                else
                {
                    DefectMasters = null;
                    AppendLog("CompanyID missing; skipping GetDefectMasters call.");
                }

                // Prompt is sent as typed, even when empty. A TimeoutException is shown as a
                // warning; any other exception, including an OperationCanceledException when the
                // token expires, goes to the general handler.
                var results = await _defectService.AnalyzeAsync(Prompt, selectedFiles, DefectMasters, cts.Token);
                foreach (var d in results)
                    Defects.Add(d);

                Status = $"Received {Defects.Count} defect(s).";
                AppendLog(Status);

                // Notify UI to refresh tiles
                DefectsGenerated?.Invoke(Defects.ToList());

                AppendLog("Generate Defects completed.");
            }
            catch (TimeoutException tex)
            {
                MessageBox.Show(tex.Message, "OpenAI Timeout",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                Status = "Timed out.";
                AppendLog("OpenAI timeout: " + tex.Message);
            }
            catch (Exception ex)
            {
                MessageBox.Show("OpenAI analysis failed:\n" + ex.Message, "OpenAI Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                Status = "Failed.";
                AppendLog("OpenAI error: " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// Same flow as AnalyzeAsync, with a Project and Environment check first that runs before
        /// IsBusy is set. The selections only gate the run and are not passed to TC_AnalyzeAsync
        /// below.
        /// </summary>
        private async Task TC_AnalyzeAsync()
        {
            try
            {
                // mandatory validations
                if (SelectedProject == null || SelectedProject.ProjectID <= 0 ||
                    SelectedEnvironment == null || SelectedEnvironment.EnvironmentID <= 0)
                {
                    AppendLog("⚠ Project and Environment are mandatory for test case generation.");
                    return;
                }

                IsBusy = true;
                Status = "Generating AI test cases...";
                // Cleared through the private list; the read-only TestCases view shows the change.
                _testCases.Clear();

                AppendLog("===== Generate Test Cases started =====");

                // selected files
                var files = Roots
                    .SelectMany(r => _scanner.EnumerateSelectedFiles(r))
                    .Distinct()
                    .ToList();

                AppendLog($"Selected {files.Count} file(s) from tree for test cases.");

                if (files.Count == 0)
                {
                    Status = "No files selected.";
                    AppendLog("No files selected – aborting test case generation.");
                    IsBusy = false;
                    return;
                }

                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(7));

                // fetch TC masters using the same pattern as defects
                var companyId = AppSession.Current.SignIn?.CompanyID ?? 0;
                // The master fetch mirrors AnalyzeAsync: a missing CompanyID or a failure leaves
                // TestCaseMasters null, and generation continues.
                if (companyId > 0)
                {
                    try
                    {
                        TestCaseMasters = await _testCaseMasterService.EnsureForCompanyAsync(companyId, cts.Token);
                        AppendLog($"Loaded test case masters for CompanyID={companyId}.");
                    }
                    catch (Exception ex)
                    {
                        TestCaseMasters = null;
                        AppendLog("Failed to load test case masters: " + ex.Message);
                    }
                }
                else
                {
                    TestCaseMasters = null;
                    AppendLog("CompanyID missing; skipping GetTestCaseMasters call.");
                }

                Status = $"Sending {files.Count} file(s) to OpenAI for test cases…";
                AppendLog(Status);

                // Uses the same Prompt text as defect generation.
                var results = await _testCaseService.TC_AnalyzeAsync(Prompt, files, TestCaseMasters, cts.Token);

                foreach (var tc in results)
                    _testCases.Add(tc);

                Status = $"Received {TestCases.Count} test case(s).";
                AppendLog(Status);

                TestCasesGenerated?.Invoke(TestCases.ToList());

                AppendLog("Generate Test Cases completed.");
            }
            catch (TimeoutException tex)
            {
                MessageBox.Show(tex.Message, "OpenAI Timeout",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                Status = "Timed out (test cases).";
                AppendLog("OpenAI timeout (test cases): " + tex.Message);
            }
            catch (Exception ex)
            {
                MessageBox.Show("OpenAI test case generation failed:\n" + ex.Message, "OpenAI Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                Status = "Failed (test cases).";
                AppendLog("OpenAI test case error: " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }


        // --- Load Projects asynchronously from API ---
        public async Task LoadProjectDDLAsync()
        {
            // Nothing in this class calls this method, so outside code must call it after sign-in.
            // Without a CompanyID it returns and leaves Projects as it was.
            try
            {
                var companyId = AppSession.Current.SignIn?.CompanyID ?? 0;  // your session 
                                                                            // set via SignIn
                if (companyId <= 0) return;

                var url = $"LORMETO/Projects/GetProjectDDL?CompanyID={companyId}";

                // GetFromJsonAsync throws on a non-success status, and the catch reports that in a
                // dialog. Projects is cleared only after a successful reply, so a failed call
                // keeps the previous list.
                var response = await _http
                    .GetFromJsonAsync<ServiceResponse<IEnumerable<GetProjectDDLResponse>>>(url);

                Projects.Clear();
                // A placeholder with ProjectID 0 always heads the list and is selected at the end,
                // so TC_AnalyzeAsync refuses to run until a real project is picked.
                Projects.Add(new GetProjectDDLResponse { ProjectID = 0, Text = "Select Project" });

                if (response?.Data != null)
                {
                    foreach (var p in response.Data)
                    {
                        // Text is the display field; null names become empty strings.
                        p.Text = p.ProjectName ?? "";
                        Projects.Add(p);
                    }
                }

                // The assignment goes through SetField. When it reports a change, the setter
                // starts LoadEnvironmentDDLAsync, which clears Environments because the
                // placeholder's ProjectID is 0.
                SelectedProject = Projects.FirstOrDefault();  // Select default
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading projects: " + ex.Message, "Project DDL", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // --- Load Environments for the selected project ---
        public async Task LoadEnvironmentDDLAsync()
        {
            try
            {
                // Without a CompanyID this returns with no change; a placeholder or missing
                // project empties Environments instead.
                var companyId = AppSession.Current.SignIn?.CompanyID ?? 0;
                if (companyId <= 0) return;

                var projectId = SelectedProject?.ProjectID ?? 0;
                if (projectId <= 0) { Environments.Clear(); return; }

                var url = $"LORMETO/Environment/GetEnvironmentDDL?CompanyID={companyId}&ProjectID={projectId}";

                var response = await _http
                    .GetFromJsonAsync<ServiceResponse<IEnumerable<GetEnvironmentDDLResponse>>>(url);
                // Stale-reply guard. Suppose project 7 is picked while the request for project 5
                // is in flight: 5 != 7, so this reply is dropped and the newer load fills the
                // list.
                if (projectId != (SelectedProject?.ProjectID ?? 0)) return;

                Environments.Clear();
                // Placeholder with EnvironmentID 0, selected by default below, so test case
                // generation is refused until a real environment is chosen.
                Environments.Add(new GetEnvironmentDDLResponse { EnvironmentID = 0, Text = "Select Environment" });

                if (response?.Data != null)
                {
                    foreach (var e in response.Data)
                    {
                        e.Text = e.EnvironmentName ?? "";
                        Environments.Add(e);
                    }
                }

                SelectedEnvironment = Environments.FirstOrDefault();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading environments: " + ex.Message, "Environment DDL", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void AppendLog(string message)
        {
            // The timestamp uses local 24-hour time. Each call rebuilds the whole LogOutput string
            // and raises both LogOutput and FullLogText notifications.
            var line = $"[{DateTime.Now:HH:mm:ss}] {message}";

            if (string.IsNullOrEmpty(LogOutput))
                LogOutput = line;
            else
                LogOutput += Environment.NewLine + line;
        }

    }

}
