/*
 * Builds the main screen from the signed-in session and routes generated results to their review
 * windows. The constructor copies company, user name and role from AppSession, binds MainViewModel
 * as DataContext, loads the project dropdown once the window has loaded, and subscribes to the
 * view model's DefectsGenerated and TestCasesGenerated events. The Generate buttons require a
 * selected project and environment with positive IDs before they run the view model's analyze
 * commands. When those commands raise their events, the handlers fetch company master data and
 * open DefectsWindow or TestCasesWindow modally over this window. A master-data failure shows a
 * warning but still opens the result window, with null masters.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using LorsaNo.Views;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using LorsaNo.Models;
using LorsaNo.Services;

namespace LorsaNo
{
    public partial class MainWindow : Window
    {
        public string CompanyName { get; private set; } = string.Empty;
        public string UserDisplayName { get; private set; } = string.Empty;
        public string RoleType { get; private set; } = string.Empty;
        private readonly MasterDataService _masterDataService;
        private readonly TestCaseMasterDataService _testCaseMasterDataService;

        private readonly LorsaNo.ViewModels.MainViewModel _vm = new();

        public MainWindow()
        {
            var session = AppSession.Current.SignIn;
            CompanyName = session?.CompanyName ?? string.Empty;

            var first = session?.FirstName ?? string.Empty;
            var last = session?.LastName ?? string.Empty;
            // Trimming keeps a missing name part from leaving a stray space, e.g. "Ann" + " " + ""
            // becomes "Ann".
            var combined = (first + " " + last).Trim();
            UserDisplayName = string.IsNullOrWhiteSpace(combined) ? first : combined;

            RoleType = session?.RoleType ?? string.Empty;
            _masterDataService = new MasterDataService("https://localhost:7281");
            _testCaseMasterDataService = new TestCaseMasterDataService("https://localhost:7281");

            InitializeComponent();
            // Set after InitializeComponent so the XAML bindings resolve against the view model.
            DataContext = _vm;

            // Loading the project list is deferred until the window's visual tree is ready rather
            // than run inside the constructor.
            Loaded += async (_, __) => await _vm.LoadProjectDDLAsync();
            // The view model's analyze commands raise these events with their results; the
            // handlers below turn them into dialogs.
            _vm.DefectsGenerated += OnDefectsGenerated;
            _vm.TestCasesGenerated += OnTestCasesGenerated;
        }
        private async void OnDefectsGenerated(IReadOnlyList<DefectRecord> list)
        {
            // Without a sign-in the company ID is 0, and the master fetch below is skipped.
            var companyId = AppSession.Current.SignIn?.CompanyID ?? 0;

            // Ensure / fetch masters once for this company
            DefectMasterData? masters = null;
            try
            {
                if (companyId > 0)
                    masters = await _masterDataService.EnsureForCompanyAsync(companyId);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to load defect master data: " + ex.Message,
                    "Defect Masters", MessageBoxButton.OK, MessageBoxImage.Warning);
            }


            var session = AppSession.Current.SignIn;
            // Each ID falls back to 0 when nothing is selected; created-by and reported-by are
            // both the signed-in user.
            var projectId = _vm.SelectedProject?.ProjectID ?? 0;
            var envId = _vm.SelectedEnvironment?.EnvironmentID ?? 0;
            var createdBy = session?.UserID ?? 0;
            var reportedBy = session?.UserID ?? 0;

            // Pass masters into DefectsWindow; it can resolve names & IDs inside
            var win = new DefectsWindow(list, masters, projectId, envId,createdBy, reportedBy)
            { Owner = this };
            // ShowDialog blocks here until the defects window closes.
            win.ShowDialog();
        }
        private async void OnTestCasesGenerated(IReadOnlyList<TestCaseRecord> testCases)
        {
            // Unlike the defects handler, an empty or null list opens no window.
            if (testCases == null || testCases.Count == 0)
            {
                return;
            }

            var companyId = AppSession.Current.SignIn?.CompanyID ?? 0;
            TestCaseMasterData? masters = null;

            try
            {
                if (companyId > 0)
                {
                    masters = await _testCaseMasterDataService.EnsureForCompanyAsync(companyId);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to load test case master data: " + ex.Message,
                    "Test Case Masters", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // The view model is passed along so the test-case window can work with the same
            // project and environment state.
            var win = new TestCasesWindow(testCases, masters, _vm) { Owner = this };
            win.ShowDialog();
        }

        private void GenerateDefects_Click(object sender, RoutedEventArgs e)
        {
            // ✅ Validate Project & Environment BEFORE running the ViewModel logic.
            var project = _vm.SelectedProject;
            // Project is checked before environment, so with neither selected only the project
            // message appears.
            if (project == null || project.ProjectID <= 0)
            {
                MessageBox.Show(
                    "Please select a Project before generating defects.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var env = _vm.SelectedEnvironment;
            if (env == null || env.EnvironmentID <= 0)
            {
                MessageBox.Show(
                    "Please select an Environment before generating defects.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Now it is safe to call the existing ViewModel command
            if (_vm.AnalyzeCommand != null && _vm.AnalyzeCommand.CanExecute(null))
            {
                // Runs only when the command exists and reports it can execute; otherwise the
                // click silently does nothing.
                _vm.AnalyzeCommand.Execute(null);
            }
        }

        private void GenerateTestCases_Click(object sender, RoutedEventArgs e)
        {
            var project = _vm.SelectedProject;
            if (project == null || project.ProjectID <= 0)
            {
                MessageBox.Show(
                    "Please select a Project before generating test cases.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var env = _vm.SelectedEnvironment;
            if (env == null || env.EnvironmentID <= 0)
            {
                MessageBox.Show(
                    "Please select an Environment before generating test cases.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (_vm.TC_AnalyzeCommand != null && _vm.TC_AnalyzeCommand.CanExecute(null))
            {
                // Same guard as for defects: the command runs only if it exists and CanExecute
                // returns true.
                _vm.TC_AnalyzeCommand.Execute(null);
            }
        }

        private void LogTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Moving the caret to the end and scrolling keeps the newest log text in view as text
            // is appended.
            LogTextBox.CaretIndex = LogTextBox.Text.Length;
            LogTextBox.ScrollToEnd();
        }
    }
}
