/*
 * Opens the image-finishing editor in a modal WebView2 window. An embedded HTML template gets the
 * image, logo settings, theme colours and font list written into it as JSON, and the result is
 * saved to a uniquely named temporary file. EnsureWebView2 must run before the window is built: it
 * loads the managed WebView2 assemblies into this add-in's load context and the native loader once
 * per process. The page is deleted when the dialog closes, and leftover pages older than a day are
 * removed on each open.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace CyteVan;

internal static class PostEditor
{
    private const string SourceTag = "<script id=\"rm-source\" type=\"application/json\">";
    /// <summary>
    /// Handle of the native WebView2 loader; it stays non-zero after the first load, so the library
    /// is loaded only once.
    /// </summary>
    private static IntPtr loader;

    internal static void Open(Window owner, byte[] image, LogoSnapshot logo, string project, string view, Func<Window, LogoSnapshot> configureLogo, Func<string, CancellationToken, Task<int[]>>? locate = null, string? imageKind = null, Func<CloseUpRequest, CancellationToken, Task<GeminiImageResult>>? generate = null, PostHost? host = null)
    {
        string folder = Path.Combine(Path.GetTempPath(), "Galdetra", "Previews");
        Directory.CreateDirectory(folder);
        RemoveOldPreviews(folder);
        // RemoveOldPreviews later matches the post- prefix and the 32-digit N-format Guid.
        string path = Path.Combine(folder, "post-" + Guid.NewGuid().ToString("N") + ".html");
        try
        {
            // CreateNew throws if the name already exists instead of overwriting the file.
            using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                WritePage(output, image, logo, project, view, imageKind, host);
            }
            EnsureWebView2();
            ShowEditor(owner, path, configureLogo, locate, generate, host);
        }
        finally
        {
            // Runs even when writing the page or showing the dialog throws, and any failure to
            // delete is ignored.
            TryDelete(path);
        }
    }

    internal static void EnsureWebView2()
    {
        string folder = Path.GetDirectoryName(typeof(PostEditor).Assembly.Location)!;
        AssemblyLoadContext context = AssemblyLoadContext.GetLoadContext(typeof(PostEditor).Assembly)!;
        foreach (string name in new[] { "Microsoft.Web.WebView2.Wpf", "Microsoft.Web.WebView2.Core" })
        {
            // Names already loaded in this context are skipped, so repeated opens do not load a
            // second copy.
            if (!context.Assemblies.Any(a => a.GetName().Name == name))
            {
                context.LoadFromAssemblyPath(Path.Combine(folder, name + ".dll"));
            }
        }
        if (loader == IntPtr.Zero)
        {
            loader = NativeLibrary.Load(Path.Combine(folder, "runtimes", "win-x64", "native", "WebView2Loader.dll"));
        }
    }

    /// <summary>
    /// NoInlining keeps this method separate, so the types it uses are resolved only on its first
    /// call, after EnsureWebView2 has run.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShowEditor(Window owner, string path, Func<Window, LogoSnapshot> configureLogo, Func<string, CancellationToken, Task<int[]>>? locate, Func<CloseUpRequest, CancellationToken, Task<GeminiImageResult>>? generate, PostHost? host)
    {
        PostEditorWindow editor = new PostEditorWindow(owner, path, configureLogo, locate, generate, host);
        editor.ShowDialog();
    }

    /// <summary>
    /// Gives null when there is no logo image, so the page receives logo: null.
    /// </summary>
    internal static object? LogoPayload(LogoSnapshot logo) => logo.Image == null ? null
        : new { image = logo.Image, enabled = logo.Settings.Enabled, corner = logo.Settings.Corner, width = logo.Settings.WidthPercent, margin = logo.Settings.MarginPercent, opacity = logo.Settings.Opacity };

    internal static void WritePage(Stream output, byte[] image, LogoSnapshot logo, string project, string view, string? imageKind = null, PostHost? host = null)
    {
        // Only .jpeg is labelled image/jpeg; every other extension the helper reports is sent as
        // image/png.
        string mime = GeminiSessionStore.ImageExtension(image) == ".jpeg" ? "image/jpeg" : "image/png";
        logo.Validate();
        using Stream source = typeof(PostEditor).Assembly
            .GetManifestResourceStream(imageKind == null ? "PostEditor.html" : "CloseUpEditor.html")
            ?? throw new IOException("Recurso do editor ausente.");
        using StreamReader reader = new StreamReader(source, Encoding.UTF8);
        string theme = string.Join(" ", Appearance.Current.ForEditor().Select(p => "--" + p.Key + ":" + p.Value + ";"));
        // Adds the theme variables to every <style> tag as a :root rule; a pair (accent, #f00)
        // yields :root{--accent:#f00;}.
        string markup = reader.ReadToEnd().Replace("<style>", "<style>:root{" + theme + "}");
        int start = markup.IndexOf(SourceTag, StringComparison.Ordinal);
        if (start < 0)
        {
            throw new IOException("Recurso do editor inválido.");
        }
        int dataStart = start + SourceTag.Length;
        // The markup up to and including the source tag is written first, then the JSON goes
        // straight into the stream, so the image is never built into one large page string.
        byte[] before = Encoding.UTF8.GetBytes(markup.Substring(0, dataStart));
        output.Write(before, 0, before.Length);
        // System.Text.Json writes the byte array photo as a base64 string.
        JsonSerializer.Serialize(output, new
        {
            photo = image,
            mime,
            project,
            view,
            imageKind,
            fonts = imageKind == null ? Fonts.SystemFontFamilies.Select(f => f.Source).Distinct().OrderBy(f => f).ToArray() : Array.Empty<string>(),
            logo = LogoPayload(logo),
            original = host?.Original,
            gallery = host?.Gallery.Select(g => new { id = g.Id, name = g.Name, kind = g.Kind, thumb = g.Thumb }).ToArray() ?? Array.Empty<object>(),
        });
        // The two template characters right after the tag are skipped, so the serialized JSON
        // takes their place.
        byte[] after = Encoding.UTF8.GetBytes(markup.Substring(dataStart + 2));
        output.Write(after, 0, after.Length);
    }

    private static void RemoveOldPreviews(string folder)
    {
        try
        {
            DateTime old = DateTime.UtcNow.AddDays(-1);
            foreach (FileInfo file in new DirectoryInfo(folder).EnumerateFiles("post-*.html"))
            {
                // Substring(5) strips "post-". A file is deleted only when the rest of its name
                // parses as an N-format Guid and it was last written more than a day ago; other
                // files matching the pattern stay.
                if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(file.Name).Substring(5), "N", out _) && file.LastWriteTimeUtc < old)
                {
                    TryDelete(file.FullName);
                }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Deletion is best effort: I/O and access errors are swallowed.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
