/*
 * Collects a feedback category, a message and optional contact details, then posts them as JSON to
 * an HTTPS endpoint read from assembly metadata, along with the license, assembly version, host
 * name and a caller-supplied context string. The constructor builds the whole form in code. The
 * Send button runs SendAsync, which validates the input, re-encodes any chosen images to JPEG on a
 * worker thread and reports the outcome in the status line. The static Capture helper produces the
 * PNG that callers can pass in as the window snapshot. SendAsync and the Closed handler share one
 * cancellation source, so closing the window aborts a request that is still running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteVan
{
    /// <summary>
    /// Enviar opinião: o que é, em que máquina, e — com o consentimento de quem escreve — o que estava no ecrã e a fotografia de referência.
    /// </summary>
    internal sealed class FeedbackWindow : Window
    {
        private readonly byte[] windowShot;
        private readonly byte[] photo;
        /// <summary>
        /// Chips follow the order of Types, and SendAsync reads the Tag of the first checked one.
        /// </summary>
        private readonly List<ToggleButton> typeButtons = new();
        private readonly TextBox message = new()
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 120,
            MaxHeight = 220,
            MaxLength = 2000,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(6, 5, 6, 5)
        };
        private readonly TextBox contact = new() { MaxLength = 120, Padding = new Thickness(6, 5, 6, 5) };
        /// <summary>
        /// The window snapshot is attached by default. The photo starts unchecked, so it is sent
        /// only when the user opts in.
        /// </summary>
        private readonly CheckBox attachWindow = new() { Content = Localization.Get("feedback_windowAttach"), IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };
        private readonly CheckBox attachPhoto = new() { Content = Localization.Get("feedback_photoAttach"), Margin = new Thickness(0, 4, 0, 0) };
        private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 8, 0, 0) };
        private readonly Button send = new()
        {
            Content = Localization.Get("feedback_send"),
            Padding = new Thickness(18, 8, 18, 8),
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromRgb(0x2f, 0x6f, 0xde)),
            BorderThickness = new Thickness(0)
        };
        /// <summary>
        /// Holds every input, so SendAsync can lock them all with one IsEnabled switch while a
        /// request is pending.
        /// </summary>
        private readonly StackPanel form = new();
        private readonly string context;
        /// <summary>
        /// Created anew for each send and cancelled by the Closed handler.
        /// </summary>
        private CancellationTokenSource? sending;

        /// <summary>
        /// Either image may be null. A null image gets no checkbox, so the user can never ask for
        /// it.
        /// </summary>
        public FeedbackWindow(byte[]? windowShot, byte[]? photo, string context)
        {
            Appearance.Attach(this);
            this.windowShot = windowShot!;
            this.photo = photo!;
            this.context = context;

            Title = Localization.Get("feedback_title");
            Width = 520;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new FontFamily(Localization.Get("fontFamily"));
            SetResourceReference(BackgroundProperty, "WindowBg");
            SetResourceReference(ForegroundProperty, "Text");

            var panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(new TextBlock { Text = Localization.Get("feedback_title"), FontSize = 18, FontWeight = FontWeights.SemiBold });
            panel.Children.Add(new TextBlock
            {
                Text = Localization.Get("feedback_intro"),
                Opacity = 0.7,
                Margin = new Thickness(0, 2, 0, 12),
                TextWrapping = TextWrapping.Wrap
            });

            // Tipo
            var types = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            // Each Types entry becomes a ToggleButton whose Tag carries the key that is sent. Only
            // the suggestion chip starts checked.
            foreach (var (key, labelKey) in Types)
            {
                var chip = new ToggleButton
                {
                    Content = Localization.Get(labelKey), Tag = key,
                    Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 6, 6),
                    IsChecked = key == "feedbackType_suggestion",
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                chip.Click += (_, _) =>
                {
                    // The ToggleButton has already flipped itself when Click fires. Setting every
                    // chip to "is it the clicked one" leaves exactly that chip checked, even when
                    // the user clicks the chip that was already on.
                    foreach (var other in typeButtons) other.IsChecked = ReferenceEquals(other, chip);
                };
                typeButtons.Add(chip);
                types.Children.Add(chip);
            }
            form.Children.Add(types);

            form.Children.Add(Caption(Localization.Get("feedback_messageLabel")));
            form.Children.Add(message);
            form.Children.Add(Caption(Localization.Get("feedback_contactLabel")));
            form.Children.Add(contact);
            if (windowShot is not null) form.Children.Add(attachWindow);
            if (photo is not null) form.Children.Add(attachPhoto);
            form.Children.Add(new TextBlock
            {
                Text = Localization.Get("feedback_privacy") + HostApp.Name + Localization.Get("feedback_privacy2"),
                FontSize = 11, Opacity = 0.65, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap
            });

            panel.Children.Add(form);
            panel.Children.Add(status);

            // With LastChildFill off and both buttons docked right, cancel (added first) sits at
            // the far right and send sits to its left.
            var row = new DockPanel { Margin = new Thickness(0, 14, 0, 0), LastChildFill = false };
            // IsCancel lets Escape close the dialog.
            var cancel = new Button { Content = Localization.Get("cancel"), Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
            DockPanel.SetDock(cancel, Dock.Right);
            DockPanel.SetDock(send, Dock.Right);
            row.Children.Add(cancel);
            row.Children.Add(send);
            panel.Children.Add(row);

            Content = panel;
            send.Click += async (_, _) => await SendAsync();
            // Cancelling here surfaces as OperationCanceledException in SendAsync's catch. That
            // catch skips the status update because the window is no longer visible.
            Closed += (_, _) => sending?.Cancel();
            Loaded += (_, _) => message.Focus();
        }

        private static TextBlock Caption(string text)
            => new() { Text = text, FontSize = 12, Opacity = 0.7, Margin = new Thickness(0, 4, 0, 3) };

        /// <summary>A janela inteira, como o utilizador a vê — nunca o ecrã todo.</summary>
        internal static byte[]? Capture(Window window)
        {
            try
            {
                // Returns null when the content is not a laid-out FrameworkElement, or when it is
                // under 10 DIPs wide or high.
                if (window.Content is not FrameworkElement root || root.ActualWidth < 10 || root.ActualHeight < 10)
                    return null;
                // The bitmap is rendered in device pixels. At 150% scaling PixelsPerDip is 1.5, so
                // an 800×600 DIP root becomes a 1200×900 bitmap tagged 144 DPI.
                var dpi = VisualTreeHelper.GetDpi(window);
                var scale = dpi.PixelsPerDip;
                var target = new RenderTargetBitmap(
                    (int)(root.ActualWidth * scale), (int)(root.ActualHeight * scale),
                    96 * scale, 96 * scale, System.Windows.Media.PixelFormats.Pbgra32);
                target.Render(root);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(target));
                using var buffer = new MemoryStream();
                encoder.Save(buffer);
                return buffer.ToArray();
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OutOfMemoryException or NotSupportedException) { return null; }
        }

        /// <summary>Guardado na compilação: servidor e chave.</summary>
        private static (Uri Server, string Key)? Server()
        {
            var meta = typeof(FeedbackWindow).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .ToDictionary(x => x.Key, x => x.Value);
            // A missing entry leaves raw or key null, and each such case ends in the null return
            // below.
            meta.TryGetValue("FeedbackEndpoint", out var raw);
            meta.TryGetValue("FeedbackKey", out var key);
            // Accepts only an absolute https address and a key starting with "ilm_". Anything else
            // makes SendAsync report that no server is configured.
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)
                || uri.Scheme != "https"
                || string.IsNullOrWhiteSpace(key)
                || !key.StartsWith("ilm_"))
                return null;
            // The localized public path is resolved against the endpoint using standard
            // relative-URI rules.
            return (new Uri(uri, Localization.Get("feedback_publicPath")), key);
        }

        private void Say(string text, bool error)
        {
            status.Text = text;
            // Red for errors, green otherwise.
            status.Foreground = new SolidColorBrush(error ? Color.FromRgb(0xc2, 0x3b, 0x3b) : Color.FromRgb(0x1f, 0x9d, 0x63));
        }

        /// <summary>Limita em JPEG antes de seguir — nunca um PNG de 20&#160;MB pela API.</summary>
        private async Task SendAsync()
        {
            // Fewer than 5 characters after trimming is rejected before any network work. For
            // example, "  ok  " trims to 2.
            var text = message.Text.Trim();
            // Falls back to the suggestion key if no chip is checked.
            var type = (typeButtons.FirstOrDefault(x => x.IsChecked == true)?.Tag as string) ?? "feedbackType_suggestion";
            if (text.Length < 5)
            {
                Say(Localization.Get("feedback_errorTooShort"), true);
                message.Focus();
                return;
            }
            if (Server() is not var (server, key))
            {
                Say(Localization.Get("submit_noServer"), true);
                return;
            }

            // Locking the inputs keeps the contact text and checkboxes from changing between
            // validation and the post.
            form.IsEnabled = false;
            send.IsEnabled = false;
            Say(Localization.Get("feedback_sending"), false);
            sending = new CancellationTokenSource();
            // Only a confirmed success sets this. Every other path reaches finally with false and
            // unlocks the form, while a success keeps Send disabled so it cannot be submitted
            // twice.
            var done = false;
            try
            {
                // An unchecked or absent image becomes null and is sent as a JSON null.
                var shot = attachWindow.IsChecked == true ? windowShot : null;
                var image = attachPhoto.IsChecked == true ? photo : null;
                // Runs off the UI thread, using limit 1920 for the snapshot and 1600 for the
                // photo.
                var (small, reference) = await Task.Run(() => (
                    shot is null ? null : GalleryPublishWindow.Jpeg(shot, 1920),
                    image is null ? null : GalleryPublishWindow.Jpeg(image, 1600)));

                // Redirects are not followed, so a 3xx reply reaches the error branch as a
                // non-success status. When the 60-second timeout expires, HttpClient throws a
                // TaskCanceledException, which the OperationCanceledException filter catches.
                using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(60) };
                http.DefaultRequestHeaders.Add("X-Melrovel-Key", key);
                // The anonymous object is serialized with its property names as written. A null
                // license, version or image is sent as null.
                using var response = await http.PostAsJsonAsync(server, new
                {
                    tipo = type, mensagem = text, contato = contact.Text.Trim(),
                    licenca = MachineLicense.Active?.ToString(),
                    versao = typeof(FeedbackWindow).Assembly.GetName().Version?.ToString(3),
                    app = HostApp.Name,
                    contexto = context,
                    print = small is null ? null : Convert.ToBase64String(small),
                    foto = reference is null ? null : Convert.ToBase64String(reference)
                }, sending.Token);

                Answer? answer = null;
                // A body that is not JSON leaves answer null, and the code falls through to the
                // error branch.
                try { answer = await response.Content.ReadFromJsonAsync<Answer>(sending.Token); }
                catch (JsonException) { }

                // If the window closed while awaiting, stop without touching its controls.
                if (!IsVisible) return;
                // Success needs both a 2xx status and ok set to true in the body.
                if (response.IsSuccessStatusCode && answer?.ok == true)
                {
                    done = true;
                    send.Content = Localization.Get("feedback_sent");
                    Say(Localization.Get("feedback_sentLead")
                        + (contact.Text.Trim().Length > 0 ? Localization.Get("feedback_sentReach") : Localization.Get("feedback_sentThanks")),
                        false);
                }
                else Say(answer?.erro ?? Localization.Get("feedback_errorAnswer") + (int)response.StatusCode + Localization.Get("feedback_errorRejected"), true);
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or IOException or NotSupportedException or InvalidOperationException or ArgumentException)
            {
                // Only the exception type name is logged.
                Log.Warn(Localization.Get("feedback_errorLog") + ex.GetType().Name);
                if (IsVisible) Say(Localization.Get("submit_errorConnection"), true);
            }
            finally
            {
                if (!done)
                {
                    form.IsEnabled = true;
                    send.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// ReadFromJsonAsync uses web defaults, which match these names case-insensitively.
        /// </summary>
        private sealed class Answer { public bool ok { get; set; } public string? erro { get; set; } }

        /// <summary>
        /// Key and label are the same string, so each one serves both as the localization id for
        /// the chip text and as the type value sent.
        /// </summary>
        private static readonly (string Key, string Label)[] Types =
        [
            ("feedbackType_suggestion", "feedbackType_suggestion"),
            ("feedbackType_problem", "feedbackType_problem"),
            ("feedbackType_compliment", "feedbackType_compliment"),
            ("feedbackType_other", "feedbackType_other")
        ];

    }
}
