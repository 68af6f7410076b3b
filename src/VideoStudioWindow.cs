/*
 * Bridges a WebView2 page to video work on the local machine: JSON messages from the page are
 * checked, parsed and dispatched, and every answer goes back as a JSON web message. Loaded runs
 * Start, which locks down the browser before navigating. OnMessage filters each message by origin
 * and size, then HandleAsync routes it by its request field. Generation and refinement go through
 * RunAsync, which stores the clip with VideoStore and replies with its Payload. The running field
 * lets only one generate, refine or suggest job run at a time, and disposed stops replies once the
 * window has closed.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

namespace CyteVan;

/// <summary>
/// Owns the browser control for its whole life and disposes it when the window closes; every page
/// request and reply passes through this class.
/// </summary>
internal sealed class VideoStudioWindow : System.Windows.Window
{
    private readonly WebView2 browser = new();
    private readonly string folder;
    private readonly Uri page;
    private readonly PostHost host;
    private readonly string project;
    private readonly Func<string> key;
    /// <summary>
    /// Non-null only while a generate, refine or suggest job runs; it is both the one-job-at-a-time
    /// gate and what the page's cancel request and window close cancel.
    /// </summary>
    private CancellationTokenSource? running;
    /// <summary>
    /// Set on close so Reply stops posting to the browser disposed in the same handler.
    /// </summary>
    private bool disposed;

    internal VideoStudioWindow(System.Windows.Window owner, string folder, string pageName, PostHost host, string project, Func<string> key)
    {
        Owner = owner;
        this.folder = folder;
        this.host = host;
        this.project = project;
        this.key = key;
        // Page and clip URLs share the WebVideoHttpsV prefix, so page requests and the clip src
        // values built in Payload use the same base.
        page = new Uri(CyteVanRes.WebVideoHttpsV + pageName);
        Title = CyteVanRes.WebVideoAssetsV;
        Width = 1240;
        Height = 860;
        MinWidth = 820;
        MinHeight = 560;
        WindowState = System.Windows.WindowState.Maximized;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        Content = browser;
        Loaded += Start;
        // The flag is set before cancelling and disposing, so replies from a job that ends after
        // the cancel are dropped instead of reaching a disposed browser.
        Closed += (_, _) => { disposed = true; running?.Cancel(); browser.Dispose(); };
    }

    /// <summary>
    /// Writes the studio page into the clip folder, with the project's gallery and the stored clips
    /// as its data, opens the studio on it and removes the page when the studio closes.
    /// </summary>
    internal static void Open(System.Windows.Window owner, string folder, PostHost host, string project, Func<string> key)
    {
        Directory.CreateDirectory(folder);
        var clips = Directory.EnumerateFiles(folder, "*" + CyteVanRes.WebVideoJsonV)
            .Select(file => VideoStore.Read(folder, Path.GetFileNameWithoutExtension(file))).OfType<VideoMeta>()
            .OrderBy(meta => meta.CreatedUtc, StringComparer.Ordinal).Select(Payload);
        string data = JsonSerializer.Serialize(new
        {
            gallery = host.Gallery.Select(item => new { id = item.Id, label = item.Name + " · " + item.Kind }),
            clips,
        });
        string pageName = "studio-" + Guid.NewGuid().ToString("N") + ".html";
        using (var template = new StreamReader(typeof(VideoStudioWindow).Assembly.GetManifestResourceStream("VideoStudio.html")!))
            File.WriteAllText(Path.Combine(folder, pageName), template.ReadToEnd().Replace("/*DATA*/null", data));
        try
        {
            PostEditor.EnsureWebView2();
            Show(owner, folder, pageName, host, project, key);
        }
        finally { File.Delete(Path.Combine(folder, pageName)); }
    }

    /// <summary>Kept apart so the WebView2 types are resolved only after EnsureWebView2 has run.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Show(System.Windows.Window owner, string folder, string pageName, PostHost host, string project, Func<string> key)
        => new VideoStudioWindow(owner, folder, pageName, host, project, key).ShowDialog();

    // Metadados em camelCase — o JS os consome sem adaptação.
    // Hora local, já formatada na máquina do usuário.
    internal static object Payload(VideoMeta m) => new
    {
        id = m.Id, title = m.Title, prompt = m.Prompt, format = m.Format,
        resolution = m.Resolution, seconds = m.Seconds, kind = m.Kind,
        canRefine = m.InteractionId != null, date = DateTimeOffset.TryParse(m.CreatedUtc, out DateTimeOffset t) ? t.ToLocalTime().ToString(CyteVanRes.WebVideoDateTimeShortV, CultureInfo.CurrentCulture) : CyteVanRes.WebVideoEmpty, src = CyteVanRes.WebVideoHttpsV + m.Id + CyteVanRes.WebVideoMp4V,
    };

    /// <summary>
    /// Handlers are attached before Source is set, so the first navigation is already filtered;
    /// popups are suppressed and every download is cancelled.
    /// </summary>
    private async void Start(object sender, System.Windows.RoutedEventArgs e)
    {
        CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null,
            Path.Combine(Config.Folder(), CyteVanRes.WebVideoWebviewV));
        await browser.EnsureCoreWebView2Async(environment);
        browser.CoreWebView2.NewWindowRequested += static (_, a) => a.Handled = true;
        browser.CoreWebView2.NavigationStarting += (_, a) =>
        {
            // A navigation is allowed only to the exact page URI or to a URI whose scheme equals
            // WebVideoHttpsLiteralV; unparseable URIs are cancelled.
            if (!Uri.TryCreate(a.Uri, UriKind.Absolute, out Uri? u) || (!u.Equals(page) && u.Scheme != CyteVanRes.WebVideoHttpsLiteralV))
                a.Cancel = true;
        };
        browser.CoreWebView2.DownloadStarting += static (_, a) => a.Cancel = true;
        browser.CoreWebView2.WebMessageReceived += OnMessage;
        // The page and the clips it plays are files of the clip folder, served under the page's host.
        browser.CoreWebView2.SetVirtualHostNameToFolderMapping(page.Host, folder, CoreWebView2HostResourceAccessKind.Allow);
        browser.Source = page;
    }

    private void Reply(object message)
    {
        // Anonymous objects serialize with their lowercase member names, which is the shape the
        // page reads.
        if (!disposed) browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message));
    }

    /// <summary>
    /// Gives an empty string when the property is missing or not a string, and cuts longer values
    /// to max characters; a 50-character value with max 40 keeps its first 40.
    /// </summary>
    private static string Text(JsonElement root, string name, int max)
    {
        string value = root.TryGetProperty(name, out JsonElement item)
            && item.ValueKind == JsonValueKind.String
                ? item.GetString() ?? CyteVanRes.WebVideoEmpty : CyteVanRes.WebVideoEmpty;
        return value.Length <= max ? value : value[..max];
    }

    /// <summary>
    /// Non-numbers, fractions and values outside Int32 all become 0, so a bad seq is echoed back as
    /// 0.
    /// </summary>
    private static int Number(JsonElement root, string name)
        => root.TryGetProperty(name, out JsonElement item)
            && item.ValueKind == JsonValueKind.Number
            && item.TryGetInt32(out int value) ? value : 0;

    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Only messages whose source equals the hosted page exactly are handled.
        if (disposed || !Uri.TryCreate(args.Source, UriKind.Absolute, out Uri? source)
            || !page.Equals(source)) return;
        string json = args.WebMessageAsJson;
        // Drops empty messages, non-object JSON and anything over 400 × 1024 × 1024 = 419,430,400
        // characters before parsing.
        if (json.Length == 0 || json[0] != '{' || json.Length > 400 * 1024 * 1024) return;
        // Not awaited, so the event returns at once and a later message, such as cancel, is
        // handled while a long job is still awaiting.
        _ = HandleAsync(json);
    }

    private async Task HandleAsync(string json)
    {
        JsonDocument document;
        // Malformed JSON is ignored with no reply.
        try { document = JsonDocument.Parse(json); }
        catch (JsonException) { return; }
        using JsonDocument owned = document;
        JsonElement root = owned.RootElement;
        // Unknown request names fall through the switch and get no reply.
        switch (Text(root, CyteVanRes.WebVideoRqidV, 40))
        {
            case CyteVanRes.WebVideoReadyV
                :
                string sourceId = Text(root, CyteVanRes.WebViewIdV, 200);
                // A null result means the image was not found; the reply then carries null image
                // and mime. Found bytes go to the page as a base64 string, the way
                // System.Text.Json writes byte arrays.
                System.Nullable<(byte[] Bytes, string Source)> source = host.LoadImage(sourceId);
                Reply(new { type = CyteVanRes.WebVideoReadyV, id = sourceId,
                    image = source?.Bytes, mime = source == null
                        ? null : GeminiImageClient.MimeOf(source.Value.Bytes) });
                break;
            case CyteVanRes.WebVideoGenerateV
                :
                await GenerateAsync(root);
                break;
            case CyteVanRes.WebVideoRefineV
                :
                await RefineAsync(root);
                break;
            case CyteVanRes.WebVideoCancelV
                :
                running?.Cancel();
                break;
            case CyteVanRes.WebVideoSuggestV
                :
                await SuggestAsync(root);
                break;
            case CyteVanRes.WebVideoRemoveV
                :
                string removedId = Text(root, CyteVanRes.WebViewIdV, 60);
                // The id must pass VideoStore.IsId before it is joined to the folder path.
                if (!VideoStore.IsId(removedId)) break;
                // Mandado à lixeira, nunca apagado de vez: a gravação leva segundos e
                // tokens de geração, e apagar de vez era irreversível.
                bool sent;
                // The clip and its metadata file are sent together; a false result or an IO,
                // access or argument error gives the page the delete-failure error.
                try { sent = RecycleBin.SendFiles([
                    Path.Combine(folder, removedId + CyteVanRes.WebVideoMp4V),
                    Path.Combine(folder, removedId + CyteVanRes.WebVideoJsonV),
                ]); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException
                    or ArgumentException) { sent = false; }
                Reply(new { type = CyteVanRes.WebVideoRemovedV, id = removedId,
                    error = sent ? null : CyteVanRes.WebVideoDeleteFailure });
                break;
            case CyteVanRes.WebVideoSaveV
                :
                Save(root);
                break;
            case CyteVanRes.WebVideoOpenFolderV
                :
                try { Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true }); }
                catch (Exception error) when (error is System.ComponentModel.Win32Exception or IOException) { }
                break;
        }
    }

    private async Task GenerateAsync(JsonElement root)
    {
        // The sequence is read first so error replies can echo it; a request that arrives while a
        // job runs returns silently.
        int sequence = Number(root, CyteVanRes.WebVideoSeqV);
        if (running != null) return;
        VideoRequest request;
        // A missing request property throws KeyNotFoundException from GetProperty and gets the
        // settings error, as bad JSON does; a JSON null becomes a default request.
        try { request = JsonSerializer.Deserialize<VideoRequest>(root.GetProperty(CyteVanRes.WebVideoReqV),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new VideoRequest(); }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            Reply(new { type = CyteVanRes.WebVideoResult, seq = sequence, error = CyteVanRes.WebVideoSettings }); return;
        }
        request.Validate();
        await RunAsync(sequence, async (credential, token, progress) =>
        {
            var images = new List<byte[]>();
            // Two or more steps use the step ids in order; otherwise the start and end ids are
            // used, and empty ids are skipped.
            IEnumerable<string> refs = request.Steps.Length >= 2
                ? [.. request.Steps.Select(s => s.Id)] : [request.Start, request.End];
            foreach (string id in refs)
                if (!string.IsNullOrEmpty(id))
                {
                    (byte[] bytes, _) = host.LoadImage(id)
                        ?? throw new IOException(CyteVanRes.WebVideoStepMissing);
                    // Each source is turned into a JPEG frame on a worker thread; a missing image
                    // throws IOException, which RunAsync reports as its message.
                    images.Add(await Task.Run(() => VideoClient.FrameJpeg(bytes), token));
                }
            progress.Report(CyteVanRes.WebVideoComposing);
            string english = await VideoClient.ComposePromptAsync(credential, request, images.Count, token);
            VideoResult result = await VideoClient.GenerateAsync(
                credential, images, english, request.GeneratedAspect,
                request.Resolution, null, token, progress);
            // A typed prompt becomes the title, cut to 48 characters; without one, zero or one
            // steps use the motion's label, and three steps give WebVideoSteps + "3" +
            // WebVideoStepsFinalV.
            string title = request.Prompt.Trim().Length > 0 ? Shorten(request.Prompt.Trim(), 48)
                : request.Steps.Length < 2 ? MotionName(request.Motion) : CyteVanRes.WebVideoSteps + request.Steps.Length + CyteVanRes.WebVideoStepsFinalV;
            return (result.Video, new VideoMeta
            {
                Title = title, Prompt = request.Prompt, EnglishPrompt = english,
                Format = request.Format, Aspect = request.GeneratedAspect, Resolution = request.Resolution,
                Seconds = request.Seconds, InteractionId = result.InteractionId,
                Kind = request.Resolution == CyteVanRes.WebVideoRes720V ? CyteVanRes.WebVideoFastV : CyteVanRes.WebVideoPreviewV,
            });
        });
    }

    private async Task SuggestAsync(JsonElement root)
    {
        int sequence = Number(root, CyteVanRes.WebVideoSeqV);
        // The gate is checked and set before the first await, so a second request on the UI thread
        // sees running non-null and is dropped.
        if (running != null) { return; }
        using CancellationTokenSource cancel = new(TimeSpan.FromMinutes(2));
        object? result = null;
        string? error = null;
        try
        {
            running = cancel;
            string credential = GeminiAccess.ReadKey(key());
            List<byte[]> images = [];
            // Várias imagens usadas — como os slots de passo — pesam mais do que um
            // par inicial/fim: viram mais quadros enviados. Teto de 4.
            string[] refs = root.TryGetProperty(CyteVanRes.WebVideoItemsV, out JsonElement list)
                && list.ValueKind == JsonValueKind.Array && list.GetArrayLength() >= 2
                    ? [.. list.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                        .Select(x => x.GetString() ?? CyteVanRes.WebVideoEmpty)
                        .Where(x => x.Length is > 0 and <= 200).Distinct().Take(4)]
                    : [Text(root, CyteVanRes.WebVideoStartV, 200), Text(root, CyteVanRes.WebVideoEndV, 200)];
            foreach (string id in refs)
                if (id.Length > 0)
                {
                    (byte[] bytes, _) = host.LoadImage(id)
                        ?? throw new IOException(CyteVanRes.WebVideoStepMissing);
                    images.Add(await Task.Run(() => VideoClient.FrameJpeg(bytes), cancel.Token));
                }
            // Neither a start nor an end image was given, so no suggestion can be made.
            if (images.Count == 0) throw new ArgumentException(CyteVanRes.WebVideoNeedSourceV);
            result = await VideoClient.SuggestAsync(credential, images,
                Text(root, CyteVanRes.WebVideoInstructionV, 2000), cancel.Token);
        }
        catch (OperationCanceledException) { error = CyteVanRes.WebVideoSuggestCancelled; }
        catch (HttpRequestException) { error = CyteVanRes.WebVideoUnreachable; }
        catch (Exception error_) when (error_ is InvalidOperationException or ArgumentException or IOException
            or UnauthorizedAccessException or FormatException or JsonException or NotSupportedException)
        { error = error_.Message; }
        finally { running = null; }
        Reply(new { type = CyteVanRes.WebVideoSuggestV, seq = sequence, result, error });
    }

    private async Task RefineAsync(JsonElement root)
    {
        int sequence = Number(root, CyteVanRes.WebVideoSeqV);
        if (running != null) return;
        // The parent must exist and hold an InteractionId; without one the page gets the
        // refine-missing error and no job starts.
        VideoMeta? parent = VideoStore.Read(folder, Text(root, CyteVanRes.WebViewIdV, 60));
        if (parent?.InteractionId == null)
        { Reply(new { type = CyteVanRes.WebVideoResult, seq = sequence, error = CyteVanRes.WebVideoRefineMissing }); return; }
        bool extend = Text(root, CyteVanRes.WebVideoSubmitV, 10) == CyteVanRes.WebVideoSubmitExtendV;
        // Extending always keeps the parent's resolution. A refine takes the requested one if it
        // is one of the three known values, and otherwise falls back to WebVideoRes1080V.
        string resolution = extend ? parent.Resolution : Text(root, CyteVanRes.WebVideoResolutionV, 10);
        if (resolution is not (CyteVanRes.WebVideoRes720V or CyteVanRes.WebVideoRes1080V or CyteVanRes.WebVideoRes4kV)) resolution = extend ? parent.Resolution : CyteVanRes.WebVideoRes1080V;
        string wish = Text(root, CyteVanRes.WebVideoInstructionV, 1000).Trim();
        await RunAsync(sequence, async (credential, token, progress) =>
        {
            // An extension instruction adds the user's wish only when it is not blank; a refine
            // always sends the fixed refine prompt.
            string instruction = extend
                ? CyteVanRes.WebVideoExtendPrefix + (wish.Length > 0 ? CyteVanRes.WebVideoExtendSuffix + wish : CyteVanRes.WebVideoEmpty)
                : CyteVanRes.WebVideoRefinePrompt;
            // No images are sent; the parent's InteractionId carries the earlier clip into the new
            // request.
            VideoResult result = await VideoClient.GenerateAsync(
                credential, [], instruction, parent.Aspect, resolution,
                parent.InteractionId, token, progress);
            return (result.Video, new VideoMeta
            {
                Title = parent.Title + (extend ? CyteVanRes.WebVideoExtended : CyteVanRes.WebVideoEmpty),
                Prompt = parent.Prompt + (extend && wish.Length > 0 ? CyteVanRes.WebVideoEmphasis + wish : CyteVanRes.WebVideoEmpty),
                EnglishPrompt = instruction, Format = parent.Format,
                Aspect = parent.Aspect, Resolution = resolution,
                Seconds = parent.Seconds + (extend ? 10 : 0),
                InteractionId = result.InteractionId, ParentId = parent.Id,
                Kind = extend ? CyteVanRes.WebVideoExtendKindV : CyteVanRes.WebVideoPreviewV,
            });
        });
    }

    /// <summary>
    /// Shared runner for generation and refinement: sets the gate, gives the work a credential, a
    /// 25-minute token and progress, stores the clip, and always sends one result reply carrying
    /// either the video or an error.
    /// </summary>
    private async Task RunAsync(int sequence, Func<string, CancellationToken,
        IProgress<string>, Task<(byte[], VideoMeta)>> work)
    {
        using CancellationTokenSource cancel = new(TimeSpan.FromMinutes(25));
        string? error = null;
        object? video = null;
        running = cancel;
        // Progress is created here so its reports come back to this thread before Reply runs; each
        // report echoes the request's sequence.
        Progress<string> progress = new(text => Reply(new { type = CyteVanRes.WebVideoProgress, seq = sequence, text }));
        try
        {
            // The key is read inside the try block so a missing or bad key is reported as a result
            // error.
            string credential = GeminiAccess.ReadKey(key());
            (byte[] bytes, VideoMeta meta) = await work(credential, cancel.Token, progress);
            // Fewer than 1000 bytes is treated as no video, and nothing is saved.
            if (bytes == null || bytes.Length < 1000) throw new InvalidOperationException(CyteVanRes.WebVideoEmptyVideo);
            // Saving runs on a worker thread; the stored metadata is turned into the page payload.
            video = Payload(await Task.Run(() => VideoStore.Save(folder, bytes, meta)));
        }
        catch (OperationCanceledException) { error = CyteVanRes.WebVideoCancel; }
        catch (TimeoutException overdue) { error = overdue.Message; }
        catch (HttpRequestException) { error = CyteVanRes.WebVideoUnreachable; }
        catch (Exception error_) when (error_ is InvalidOperationException or ArgumentException or IOException
            or UnauthorizedAccessException or FormatException or JsonException or NotSupportedException)
        { error = error_.Message; Log.Error(CyteVanRes.WebVideoStudioLogV, error_); }
        finally { running = null; }
        Reply(new { type = CyteVanRes.WebVideoResult, seq = sequence, video, error });
    }

    /// <summary>
    /// Saves a stored clip through a save dialog. Base64 data sent by the page is written as given,
    /// and otherwise the stored MP4 file is copied.
    /// </summary>
    private void Save(JsonElement root)
    {
        VideoMeta? meta = VideoStore.Read(folder, Text(root, CyteVanRes.WebViewIdV, 60));
        // An unknown id ends the request with no reply.
        if (meta == null) return;
        byte[]? converted = null;
        string extension = CyteVanRes.WebVideoMp4V;
        string data = Text(root, CyteVanRes.WebVideoDataV, 300 * 1024 * 1024);
        if (data.Length > 0)
        {
            try { converted = Convert.FromBase64String(data); }
            catch (FormatException) { Reply(new { type = CyteVanRes.WebVideoSave,
                error = CyteVanRes.WebVideoConversionError }); return; }
            // The GIF extension is chosen only when converted data came with the GIF format value;
            // without data the file is always the stored MP4.
            if (Text(root, CyteVanRes.WebVideoFormatV, 6) == CyteVanRes.WebVideoFormatGifV)
                extension = CyteVanRes.WebVideoGifV;
        }
        // Characters invalid in file names become spaces, and the name is trimmed and cut to 80
        // characters before the format and extension are added.
        string name = new((project + CyteVanRes.WebVideoTitleSeparatorV + meta.Title)
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? ' ' : c).ToArray());
        name = name.Trim();
        if (name.Length > 80) name = name[..80];
        SaveFileDialog dialog = new()
        {
            Title = CyteVanRes.WebVideoBlkMenuSaveV,
            FileName = name + CyteVanRes.WebVideoDashV + meta.Format.Replace(':', 'x') + extension,
            AddExtension = true,
            Filter = extension == CyteVanRes.WebVideoGifV ? CyteVanRes.WebVideoBlkAnimatedGifV
                : CyteVanRes.WebVideoBlkVideoV,
        };
        // Closing the dialog without choosing a file sends no reply.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            if (converted != null) File.WriteAllBytes(dialog.FileName, converted);
            else File.Copy(Path.Combine(folder, meta.Id + CyteVanRes.WebVideoMp4V), dialog.FileName, true);
            Reply(new { type = CyteVanRes.WebVideoSave, path = dialog.FileName });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { Reply(new { type = CyteVanRes.WebVideoSave, error = CyteVanRes.WebVideoSaveError + error.Message }); }
    }

    private static string Shorten(string text, int max)
        => text.Length <= max ? text : text[..max].TrimEnd() + CyteVanRes.WebVideoEllipsisV;

    /// <summary>
    /// Any motion value not listed, including an empty one, gets the custom motion label.
    /// </summary>
    private static string MotionName(string motion) => motion switch
    {
        CyteVanRes.WebVideoReveal => CyteVanRes.WebVideoMotionReveal,
        CyteVanRes.WebVideoOrbit => CyteVanRes.WebVideoMotionOrbit,
        CyteVanRes.WebVideoWalk => CyteVanRes.WebVideoMotionWalk,
        CyteVanRes.WebVideoRise => CyteVanRes.WebVideoMotionRise,
        CyteVanRes.WebVideoZoom => CyteVanRes.WebVideoMotionZoom,
        CyteVanRes.WebVideoLight => CyteVanRes.WebVideoMotionLight,
        _ => CyteVanRes.WebVideoMotionCustom,
    };
}
