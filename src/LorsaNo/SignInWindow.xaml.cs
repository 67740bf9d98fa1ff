/*
 * Signs a user in and hands off to the main window. A click validates email and password, posts
 * them as JSON to the sign-in endpoint, and on a successful ServiceResponse stores the returned
 * data in AppSession.Current.SignIn, then opens MainWindow and closes itself. That session must be
 * set before MainWindow is created, because its constructor reads it. While the request runs, the
 * button is disabled and a spinner is shown; every failure is reported through ErrorTextBlock.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using LorsaNo.Models.Api;

namespace LorsaNo
{
    public partial class SignInWindow : Window
    {
        /// <summary>
        /// One static client is shared by every instance of this window; the relative sign-in path
        /// resolves against BaseAddress.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient
        {
            BaseAddress = new Uri("https://localhost:7281")
        };

        /// <summary>
        /// Case-insensitive matching lets camelCase JSON fill the PascalCase response properties.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        public SignInWindow()
        {
            InitializeComponent();
        }


        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button to be held down, so clicks with other buttons are
            // ignored.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void SignInButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears any error left from a previous attempt.
            ErrorTextBlock.Visibility = Visibility.Collapsed;

            // Only the email is trimmed; the password is sent exactly as typed, spaces included.
            string email = EmailTextBox.Text.Trim();
            string password = PasswordBox.Password;

            if (!ValidateInput(email, password)) return;

            try
            {
                // ✅ Use module loader
                ShowLoader(true);

                var req = new SignInRequest { EmailID = email, Password = password };
                var result = await CallSignInApiAsync(req);

                // A null result comes from a body that deserializes to null; a request that throws
                // lands in the catch below instead.
                if (result == null) { ShowError("Unable to reach server."); return; }
                if (!result.Success || result.Data == null) { ShowError(result.Message ?? "Sign in failed."); return; }

                // Must be stored before the next line, because the MainWindow constructor reads
                // this session.
                AppSession.Current.SignIn = result.Data;

                var main = new MainWindow();
                main.Show();
                this.Close();
            }
            catch (Exception ex)
            {
                ShowError("Unexpected error: " + ex.Message);
            }
            finally
            {
                // ✅ Back to default UI
                ShowLoader(false);
            }
        }

        private void ShowLoader(bool isLoading)
        {
            // Optional: avoid double click while loading
            SignInButton.IsEnabled = !isLoading;

            if (isLoading)
            {
                // hide text, show spinner
                SignInText.Text = "Signing In...";
                LoaderSpinner.Visibility = Visibility.Visible;
            }
            else
            {
                // show text, hide spinner
                SignInText.Text = "Sign In";
                LoaderSpinner.Visibility = Visibility.Collapsed;
            }
        }


        /// <summary>
        /// Reads the body whatever the HTTP status, so an error status that carries a JSON body
        /// still yields the server's own message.
        /// </summary>
        private async Task<ServiceResponse<SignInResponse>?> CallSignInApiAsync(SignInRequest req)
        {
            var json = JsonSerializer.Serialize(req);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            // Call new endpoint but capture HTTP status + raw body
            using var httpResponse = await _http.PostAsync(
                "/LORMETO/Registration/SignIn",
                content);

            var rawJson = await httpResponse.Content.ReadAsStringAsync();

            try
            {
                var serviceResp = JsonSerializer.Deserialize<ServiceResponse<SignInResponse>>(
                    rawJson,
                    _jsonOptions);

                // Ensure StatusCode is at least the HTTP status if API didn’t set it
                if (serviceResp != null && serviceResp.StatusCode == 0)
                    serviceResp.StatusCode = (int)httpResponse.StatusCode;

                return serviceResp;
            }
            catch
            {
                // If body is not valid JSON, report the HTTP status instead
                return new ServiceResponse<SignInResponse>
                {
                    Message = $"Sign in failed: HTTP {(int)httpResponse.StatusCode} {httpResponse.ReasonPhrase}",
                    StatusCode = (int)httpResponse.StatusCode
                };
            }
        }


        /// <summary>
        /// Checks run in order and focus the first empty field; whitespace-only input counts as
        /// empty.
        /// </summary>
        private bool ValidateInput(string email, string password)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                ShowError("Email ID is required.");
                EmailTextBox.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                ShowError("Password is required.");
                PasswordBox.Focus();
                return false;
            }

            return true;
        }

        private void ShowError(string message)
        {
            ErrorTextBlock.Text = message;
            ErrorTextBlock.Visibility = Visibility.Visible;
        }

        private void SignInButton_IsEnabled(bool isEnabled)
        {
            if (SignInButton != null)
                SignInButton.IsEnabled = isEnabled;
        }

    }
}
