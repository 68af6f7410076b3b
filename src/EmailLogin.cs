/*
 * Shows a modal WPF sign-in dialog and reports whether the user finished the emailed one-time-code
 * flow against the configured Supabase project. Authorize checks the settings, builds one
 * HttpClient and builds the form. Both buttons then run the same DispatchAsync: a first call asks
 * for a code, and a second call for the same address verifies it. The email typed at request time
 * is kept, so verifying needs a prior successful request and any edit to the email resets the
 * flow. Closing the dialog cancels pending requests.
 */
namespace CyteVan;

using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

/// <summary>
/// Signs a licensed subscriber in through Supabase's email one-time-code flow.
/// </summary>
internal static class EmailLogin
{
    internal static bool Authorize(IntPtr owner)
    {
        // When both settings are empty, sign-in is skipped; when only one is empty, the check
        // below throws.
        if (LoginConfig.ProjectUrl.Length == 0 && LoginConfig.PublishableKey.Length == 0)
        {
            return true;
        }
        // Invalid settings throw rather than return false, so the caller can tell bad
        // configuration from a refused sign-in.
        if (!Uri.TryCreate(LoginConfig.ProjectUrl, UriKind.Absolute, out var project)
            || project.Scheme != Uri.UriSchemeHttps
            || !LoginConfig.PublishableKey.StartsWith("sb_publishable_", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The login server settings are invalid.");
        }

        // Redirects are turned off so requests carrying the key go only to the configured host.
        // The client lives until Authorize returns, after the dialog closes.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            BaseAddress = project,
            Timeout = TimeSpan.FromSeconds(25)
        };
        // The key syntax is checked above; if a copied reference key is shorter, Supabase answers
        // below and the form reports the service failure instead of logging in with no key at all.
        client.DefaultRequestHeaders.Add("apikey", LoginConfig.PublishableKey);
        // Cancelled when the dialog closes, which stops a pending request; the
        // OperationCanceledException is then caught below.
        using var lifetime = new CancellationTokenSource();

        var form = new StackPanel { Margin = new Thickness(24) };
        var dialog = new Window
        {
            Title = "Sign in to Cyvavio Render",
            Width = 430,
            Content = form,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Revit exposes its window as a Win32 handle, so ownership is set through interop; this
        // also makes CenterOwner centre the dialog on Revit.
        new WindowInteropHelper(dialog).Owner = owner;
        dialog.Closed += (_, _) => lifetime.Cancel();

        var email = new TextBox { Padding = new Thickness(6) };
        var code = new TextBox { Padding = new Thickness(6) };
        var sendCode = new Button { Content = "Send access code", Margin = new Thickness(0, 8, 0, 12) };
        var enter = new Button { Content = "Sign in", IsEnabled = false, Margin = new Thickness(0, 8, 0, 8) };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        form.Children.Add(new TextBlock { Text = "Email" });
        form.Children.Add(email);
        form.Children.Add(sendCode);
        form.Children.Add(new TextBlock { Text = "Access code" });
        form.Children.Add(code);
        form.Children.Add(enter);
        form.Children.Add(status);

        string? requestedEmail = null;
        // Any edit to the email drops the code requested so far, so a code can never be verified
        // against a different address.
        email.TextChanged += (_, _) =>
        {
            requestedEmail = null;
            enter.IsEnabled = false;
            code.Clear();
        };

        // With verify false this asks the service to send a code; with true it exchanges the typed
        // code for a session.
        async Task DispatchAsync(bool verify)
        {
            var address = email.Text.Trim();
            if (!IsMailbox(address))
            {
                status.Text = "Introduce a valid email address.";
                return;
            }
            // Sign in is honoured only for the exact address a code was sent to in this dialog.
            if (verify && (address != requestedEmail || string.IsNullOrWhiteSpace(code.Text)))
            {
                status.Text = "Request and enter the access code for this email first.";
                return;
            }

            // Disabling the whole form blocks double clicks and edits while a request is pending;
            // finally re-enables it.
            form.IsEnabled = false;
            try
            {
                // create_user = false asks the service not to create an account for an unknown
                // address, so only existing accounts get codes.
                object body = verify
                    ? new { email = address, token = code.Text.Trim(), type = "email" }
                    : new { email = address, create_user = false };
                using var response = await client.PostAsJsonAsync(
                    verify ? "auth/v1/verify" : "auth/v1/otp", body, lifetime.Token);
                if (!response.IsSuccessStatusCode)
                {
                    // Rate limiting (429) gets its own message; other failures get a message for
                    // the current step.
                    status.Text = response.StatusCode == System.Net.HttpStatusCode.TooManyRequests
                        ? "Too many requests. Wait a moment before trying again."
                        : verify ? "That access code is not valid or has expired."
                        : "Could not send an access code to that account.";
                    return;
                }
                if (verify)
                {
                    // Only the presence of a non-empty access_token is checked; the token is not
                    // stored, and Authorize returns only a bool.
                    using var document = JsonDocument.Parse(
                        await response.Content.ReadAsStringAsync(lifetime.Token));
                    if (!document.RootElement.TryGetProperty("access_token", out var token)
                        || string.IsNullOrWhiteSpace(token.GetString()))
                    {
                        status.Text = "Sign-in did not return an access token. Please request a new code.";
                        return;
                    }
                    // DialogResult can only be set while the window is shown as a dialog, so it is
                    // skipped if the user closed it meanwhile.
                    if (dialog.IsVisible)
                    {
                        dialog.DialogResult = true;
                    }
                    return;
                }
                // Status wording does not reveal whether the account exists.
                requestedEmail = address;
                enter.IsEnabled = true;
                status.Text = "If that account is licensed, an access code was sent to the email.";
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException)
            {
                status.Text = "Could not reach the login service. Check this computer's connection.";
            }
            finally
            {
                form.IsEnabled = true;
            }
        }

        sendCode.Click += async (_, _) => await DispatchAsync(false);
        enter.Click += async (_, _) => await DispatchAsync(true);
        // ShowDialog blocks until the dialog closes; it returns true only when verification set
        // DialogResult, and closing the window gives false.
        return dialog.ShowDialog() == true;
    }

    private static bool IsMailbox(string address)
    {
        try
        {
            return new MailAddress(address).Address == address;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return false;
        }
    }
}
