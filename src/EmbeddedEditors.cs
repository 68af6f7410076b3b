/*
 * Hosts a local editor page in a WebView2 control and answers the page's web messages from C#.
 * After the window loads, StartEditor creates the browser, limits navigation to the page URI or
 * data URIs, and attaches two message handlers plus a download handler. OnLocate serves address
 * lookups and close-up generation, sharing locationRequest as a one-at-a-time busy flag.
 * OnEditorMessage handles the logo-edit action and passes JSON object requests (catalog image, AI
 * text, expand, save) to OnEditorRequestAsync, where the AI and expand calls share aiRequest.
 * Closing the window sets disposed and cancels pending work, and every reply checks disposed
 * before posting.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Path = System.IO.Path;

namespace CyteVan;

internal sealed partial class PostEditorWindow : Window
{
    private readonly WebView2 browser = new();
    private readonly Uri page;
    /// <summary>
    /// Called with this window as owner; a null snapshot means nothing is sent back to the page.
    /// </summary>
    private readonly Func<Window, LogoSnapshot?> configureLogo;
    private readonly Func<string, CancellationToken, Task<int[]?>>? locate;
    private readonly Func<CloseUpRequest, CancellationToken, Task<GeminiImageResult>>? generate;
    private readonly PostHost? host;
    /// <summary>
    /// Non-null while an address lookup or a close-up runs; it is both the cancel handle for the
    /// abort message and the busy flag that drops overlapping requests.
    /// </summary>
    private CancellationTokenSource? locationRequest;
    /// <summary>
    /// Non-null while an AI or expand request runs; AI and expand requests therefore exclude each
    /// other.
    /// </summary>
    private CancellationTokenSource? aiRequest;
    /// <summary>
    /// Blocks a second logo dialog while one is queued or open.
    /// </summary>
    private bool editingLogo;
    /// <summary>
    /// Set on close so that handlers resuming after an await don't post to the disposed browser.
    /// </summary>
    private bool disposed;

    internal PostEditorWindow(Window owner, string path,
        Func<Window, LogoSnapshot?> configureLogo,
        Func<string, CancellationToken, Task<int[]?>>? locate,
        Func<CloseUpRequest, CancellationToken, Task<GeminiImageResult>>? generate,
        PostHost? host = null)
    {
        Owner = owner;
        this.host = host;
        this.configureLogo = configureLogo;
        this.locate = locate;
        this.generate = generate;
        // The title carries the extra suffix only when a lookup callback is supplied.
        Title = locate == null ? "Editar foto" : "Editar foto · Marque Render";
        (Width, Height) = (1220, 840);
        MinWidth = 760;
        MinHeight = 510;
        WindowState = WindowState.Maximized;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        page = new Uri(path);
        Content = browser;
        Loaded += StartEditor;
        // disposed is set before the cancels so that continuations woken by the cancellation
        // already see the window as closed.
        Closed += (_, _) =>
        {
            disposed = true;
            locationRequest?.Cancel();
            aiRequest?.Cancel();
            browser.Dispose();
        };
    }

    private async void StartEditor(object sender, RoutedEventArgs e)
    {
        // The user data folder sits under the temp path, so every instance of this window shares
        // it; a null browser folder makes WebView2 use the installed runtime.
        var folder = Path.Combine(Path.GetTempPath(), "Marca Agua IA", "WebView2");
        var environment = await CoreWebView2Environment.CreateAsync(null, folder);
        await browser.EnsureCoreWebView2Async(environment);
        browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
        // Turns off browser shortcut keys so they don't act on the editor page.
        browser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
        // Marking popups as handled stops any new browser window from opening.
        browser.CoreWebView2.NewWindowRequested += (_, args) => args.Handled = true;
        browser.CoreWebView2.NavigationStarting += (_, args) =>
        {
            // && binds tighter than ||, so navigation is cancelled when the URI can't be parsed,
            // or when it is neither the editor page nor a data URI.
            if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) ||
                !uri.Equals(page) && uri.Scheme != "data")
            {
                args.Cancel = true;
            }
        };
        // Both handlers receive every message, and each one filters for the message shapes it
        // handles.
        browser.CoreWebView2.WebMessageReceived += OnLocate;
        browser.CoreWebView2.WebMessageReceived += OnEditorMessage;
        browser.CoreWebView2.DownloadStarting += OnDownload;
        browser.CoreWebView2.Navigate(page.AbsoluteUri);
    }

    private async void OnLocate(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Messages whose source isn't exactly the editor page are ignored.
        if (disposed || locate == null || !Uri.TryCreate(args.Source, UriKind.Absolute, out var source) ||
            !page.Equals(source))
        {
            return;
        }

        var json = args.WebMessageAsJson;
        // The raw JSON is capped at 20 * 1024 * 1024 = 20,971,520 characters before parsing;
        // larger messages get no reply.
        if (json.Length > 20 * 1024 * 1024) return;
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A message with a string type property is a command, and this branch always returns.
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty(MarqueApp.PostLocationType, out var kind) &&
            kind.ValueKind == JsonValueKind.String)
        {
            // Abort cancels whatever locationRequest holds, whether that is a lookup or a
            // close-up.
            if (kind.GetString() == MarqueApp.PostLocationAbort) locationRequest?.Cancel();
            if (kind.GetString() == MarqueApp.PostLocationGenerate && locationRequest == null)
            {
                await GenerateCloseUpAsync(root);
            }
            return;
        }

        // A lookup needs an Int32 sequence and a string address, and is dropped while another
        // request is pending.
        if (locationRequest != null ||
            root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty(MarqueApp.PostLocationSequence, out var sequenceElement) ||
            sequenceElement.ValueKind != JsonValueKind.Number ||
            !sequenceElement.TryGetInt32(out var sequence) ||
            !root.TryGetProperty(MarqueApp.PostLocationAddress, out var addressElement) ||
            addressElement.ValueKind != JsonValueKind.String)
        {
            return;
        }

        // The 60-second timeout and the abort command both cancel through this same source.
        using var timer = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        locationRequest = timer;
        int[]? box = null;
        string? error = null;
        try
        {
            box = await locate(addressElement.GetString()!, timer.Token);
        }
        catch (OperationCanceledException)
        {
            error = "Localização cancelada.";
        }
        catch (HttpRequestException)
        {
            error = "Não foi possível concluir a busca no Google Maps.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // Messages from these exception types are passed to the page unchanged.
            error = ex.Message;
        }
        catch (Exception)
        {
            error = "A busca no Google Maps não terminou.";
        }
        finally { locationRequest = null; }

        if (!disposed)
        {
            // The page matches the reply by id; box is null whenever error is set.
            browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(
                new { id = sequence, box, error }));
        }
    }

    private async Task GenerateCloseUpAsync(JsonElement root)
    {
        // The feature label is set before validation, so it changes even when the request is then
        // dropped.
        CostLedger.Feature = "Edição de imagem: close-up";
        if (generate == null || !root.TryGetProperty(MarqueApp.PostLocationSequence, out var sequenceElement) ||
            sequenceElement.ValueKind != JsonValueKind.Number || !sequenceElement.TryGetInt32(out var sequence))
        {
            return;
        }

        // Uses the same busy field as the lookup, so a lookup and a close-up can't run at the same
        // time.
        using var timer = new CancellationTokenSource(TimeSpan.FromMinutes(8));
        locationRequest = timer;
        byte[]? image = null;
        string? mime = null;
        string? error = null;
        try
        {
            // The whole message root is read as the request; a null result becomes an
            // ArgumentException whose text reaches the page.
            var request = JsonSerializer.Deserialize<CloseUpRequest>(root, CloseUpRequest.JsonOptions) ??
                throw new ArgumentException("Os dados do close-up não foram reconhecidos.");
            var result = await generate(request, timer.Token);
            // A cancellation that lands just as generation finishes is still reported as
            // cancelled, not as an image.
            timer.Token.ThrowIfCancellationRequested();
            image = result.Image;
            // The MIME type comes from sniffing the bytes: ".png" gives image/png, and any other
            // result gives image/jpeg.
            mime = GeminiSessionStore.ImageExtension(image) == ".png" ? "image/png" : "image/jpeg";
        }
        catch (OperationCanceledException)
        {
            error = "A geração do close-up foi cancelada.";
        }
        catch (HttpRequestException)
        {
            error = "Não foi possível concluir o close-up no Gemini.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException)
        {
            error = ex.Message;
        }
        catch (Exception)
        {
            error = "A geração do close-up não terminou.";
        }
        finally { locationRequest = null; }

        if (!disposed)
        {
            // System.Text.Json writes the byte array as a base64 string.
            browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(
                new { id = sequence, image, mime, error }));
        }
    }

    private void OnEditorMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (disposed || !Uri.TryCreate(args.Source, UriKind.Absolute, out var source) ||
            !page.Equals(source))
        {
            return;
        }
        var json = args.WebMessageAsJson;
        // JSON objects are requests; the logo action is a bare JSON string, so it never takes this
        // branch.
        if (json.Length > 0 && json[0] == '{')
        {
            // The cap is 160 * 1024 * 1024 = 167,772,160 characters; the request task is not
            // awaited, so this handler returns at once.
            if (json.Length <= 160 * 1024 * 1024) _ = OnEditorRequestAsync(json);
            return;
        }
        // Only a message equal to the serialized logo action, such as the quoted string, starts
        // the dialog.
        if (editingLogo || json != JsonSerializer.Serialize(MarqueApp.PostLogoAction)) return;
        editingLogo = true;
        // The work is queued on the dispatcher, so the logo dialog opens after the message event
        // has returned.
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                if (disposed) return;
                var snapshot = configureLogo(this);
                if (snapshot != null)
                {
                    browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(
                        new { type = MarqueApp.PostLogoType, logo = PostEditor.LogoPayload(snapshot) }));
                }
            }
            catch (Exception ex)
            {
                if (!disposed)
                {
                    MessageBox.Show(this, MarqueApp.PostLogoError + ex.Message,
                        MarqueApp.PostLogoCaption, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally { editingLogo = false; }
        });
    }

    /// <summary>
    /// The single path for posting replies to requests; it does nothing once the window has closed.
    /// </summary>
    private void Reply(object message)
    {
        if (!disposed) browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message));
    }

    /// <summary>
    /// A missing, null or non-string property gives an empty string; longer values are cut, so a
    /// 50-character value with max 40 keeps its first 40 characters.
    /// </summary>
    private static string Text(JsonElement root, string name, int max)
    {
        var value = root.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ?
            item.GetString() ?? string.Empty : string.Empty;
        return value.Length <= max ? value : value[..max];
    }

    private async Task OnEditorRequestAsync(string json)
    {
        JsonDocument document;
        // Malformed JSON is dropped without a reply.
        try { document = JsonDocument.Parse(json); }
        catch (JsonException) { return; }
        using (document)
        {
            var root = document.RootElement;
            // Unknown request types match no case and get no reply.
            switch (Text(root, MarqueApp.PostRequestType, 40))
            {
                case MarqueApp.PostCatalogType:
                {
                    // The catalog id is read as a string of up to 200 characters and echoed back,
                    // so the page can match the reply.
                    var requestedId = Text(root, MarqueApp.PostLocationSequence, 200);
                    string? error = null;
                    byte[]? image = null;
                    string? name = null;
                    try
                    {
                        // With no host, loaded is null and the page is told the image is
                        // unavailable.
                        var loaded = host?.LoadImage(requestedId);
                        if (loaded == null) error = "A imagem desse modelo não está mais disponível.";
                        else
                        {
                            (image, name) = loaded.Value;
                            _ = GeminiSessionStore.ImageExtension(image);
                        }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        error = "Não foi possível carregar o modelo selecionado: " + ex.Message;
                        image = null;
                    }
                    // mime stays null when no image was loaded.
                    var mime = image == null ? null :
                        GeminiSessionStore.ImageExtension(image) == ".png" ? "image/png" : "image/jpeg";
                    Reply(new { type = MarqueApp.PostCatalogType, id = requestedId,
                        image, mime, name, error });
                    break;
                }
                case MarqueApp.PostAiType:
                {
                    // Only an exact marketing mode is kept; any other value, including an empty
                    // one, becomes carousel mode.
                    var mode = Text(root, MarqueApp.PostExpandMode, 10) == MarqueApp.PostMarketingMode ?
                        MarqueApp.PostMarketingMode : MarqueApp.PostCarouselMode;
                    // A missing or non-Int32 id becomes 0.
                    var sequence = root.TryGetProperty(MarqueApp.PostLocationSequence, out var idElement) &&
                        idElement.ValueKind == JsonValueKind.Number && idElement.TryGetInt32(out var editorSequence) ?
                        editorSequence : 0;
                    if (host?.Ai == null)
                    {
                        Reply(new { type = MarqueApp.PostAiType, id = sequence, mode,
                            error = "Inicie a seção do Gemini antes de usar os anúncios com IA." });
                        return;
                    }
                    // While an AI or expand call is running, a second request is dropped without a
                    // reply.
                    if (aiRequest != null) return;
                    using (var timer = new CancellationTokenSource(TimeSpan.FromMinutes(2)))
                    {
                        aiRequest = timer;
                        object? result = null;
                        string? error = null;
                        try
                        {
                            var source = Array.Empty<byte>();
                            // At most 8,388,608 base64 characters are accepted and a longer value is
                            // rejected; an empty value leaves the source as an empty array, and bad
                            // base64 ends up as a FormatException message.
                            var sourceText = Text(root, MarqueApp.PostSourceImage, 8 * 1024 * 1024 + 1);
                            if (sourceText.Length > 8 * 1024 * 1024)
                                throw new ArgumentException("A imagem de origem é grande demais.");
                            if (sourceText.Length > 0) source = Convert.FromBase64String(sourceText);
                            // The frame count defaults to 1 when absent or not an Int32.
                            var count = root.TryGetProperty(MarqueApp.PostFrameCount, out var frameElement) &&
                                frameElement.ValueKind == JsonValueKind.Number &&
                                frameElement.TryGetInt32(out var parsed) ? parsed : 1;
                            var request = new PostAiRequest(mode, Text(root, MarqueApp.PostDesignPrompt, 1200),
                                Text(root, MarqueApp.CarouselFormat, 60), Text(root, MarqueApp.PostMarketingMode, 6000),
                                Text(root, MarqueApp.PostNeighborhood, 300),
                                Text(root, MarqueApp.PostComparativeLabels, 300), count, source);
                            result = await host.Ai(request, timer.Token);
                        }
                        catch (OperationCanceledException) { error = "A solicitação demorou demais e foi cancelada."; }
                        catch (HttpRequestException) { error = "Não foi possível concluir o close-up no Gemini."; }
                        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException
                            or FormatException or JsonException or IOException or CryptographicException)
                        {
                            error = ex.Message;
                        }
                        finally { aiRequest = null; }
                        // Sent after finally has cleared aiRequest, so the page can send the next
                        // request as soon as this reply arrives.
                        Reply(new { type = MarqueApp.PostAiType, id = sequence, mode, result, error });
                    }
                    break;
                }
                case MarqueApp.PostExpandType:
                {
                    var expandMode = Text(root, "mode", 20);
                    var expandSequence = root.TryGetProperty(MarqueApp.PostLocationSequence, out var sequenceValue) &&
                        sequenceValue.ValueKind == JsonValueKind.Number && sequenceValue.TryGetInt32(out var parsedSequence) ? parsedSequence : 0;
                    // Each supported format maps to its prompt; an unknown format gives an empty
                    // prompt and the error reply below.
                    var prompt = expandMode switch
                    {
                        MarqueApp.PostSquareMode => MarqueApp.PostSquarePrompt,
                        MarqueApp.PostVerticalMode => MarqueApp.PostVerticalPrompt,
                        MarqueApp.PostHorizontalMode => MarqueApp.PostHorizontalPrompt,
                        _ => string.Empty
                    };
                    if (host?.Expand == null || prompt.Length == 0)
                    {
                        Reply(new { type = MarqueApp.PostExpandType, id = expandSequence, format = expandMode,
                            error = "O modo escolhido não pôde ser processado." });
                        return;
                    }
                    if (aiRequest != null) return;
                    using (var timer = new CancellationTokenSource(TimeSpan.FromMinutes(8)))
                    {
                        aiRequest = timer;
                        byte[]? image = null;
                        string? error = null;
                        try
                        {
                            // Accepts up to 41,943,040 base64 characters and rejects a longer source;
                            // an empty source decodes to an empty array, which goes to the expand
                            // call as it is.
                            var sourceText = Text(root, MarqueApp.PostSourceImage, 40 * 1024 * 1024 + 1);
                            if (sourceText.Length > 40 * 1024 * 1024)
                                throw new ArgumentException("A imagem de origem é grande demais.");
                            image = await host.Expand(Convert.FromBase64String(sourceText), prompt, timer.Token);
                        }
                        catch (OperationCanceledException) { error = "A geração do close-up foi cancelada."; }
                        catch (HttpRequestException) { error = "Não foi possível concluir o close-up no Gemini."; }
                        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or FormatException or IOException or CryptographicException)
                        {
                            error = ex.Message;
                        }
                        finally { aiRequest = null; }
                        // As with the close-up, the MIME type is image/png for sniffed PNG bytes
                        // and image/jpeg for anything else.
                        var mime = image == null ? null :
                            GeminiSessionStore.ImageExtension(image) == ".png" ? "image/png" : "image/jpeg";
                        Reply(new { type = MarqueApp.PostExpandType, id = expandSequence, format = expandMode,
                            image, mime, error });
                    }
                    break;
                }
                case MarqueApp.PostSaveType:
                    // No reply is posted from this method for a save.
                    SaveCarousel(root);
                    break;
            }
        }
    }

    private void OnDownload(object? sender, CoreWebView2DownloadStartingEventArgs args)
    {
        // The deferral holds the download until the save dialog is answered, and Handled hides
        // WebView2's own download UI.
        var deferral = args.GetDeferral();
        args.Handled = true;
        // The dialog is shown later through the dispatcher, so the event returns at once and the
        // deferral carries the outcome.
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                if (disposed)
                {
                    args.Cancel = true;
                    return;
                }
                var name = Path.GetFileName(args.ResultFilePath);
                // Only PNG, JPEG and PDF names get a dialog filter; for example, "post.webp" maps
                // to null and is cancelled.
                var filter = Path.GetExtension(name).ToLowerInvariant() switch
                {
                    ".png" => MarqueApp.PostPngFilter,
                    ".jpg" or ".jpeg" => MarqueApp.PostJpgFilter,
                    ".pdf" => MarqueApp.PostPdfFilter,
                    _ => null
                };
                if (filter == null)
                {
                    args.Cancel = true;
                    return;
                }
                var dialog = new Microsoft.Win32.SaveFileDialog { FileName = name, Filter = filter, AddExtension = true };
                // Choosing a file redirects the download there; closing the dialog cancels it.
                if (dialog.ShowDialog(this) == true) args.ResultFilePath = dialog.FileName;
                else args.Cancel = true;
            }
            finally { deferral.Complete(); }
        });
    }
}
