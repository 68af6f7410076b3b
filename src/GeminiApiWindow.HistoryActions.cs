/*
 * Runs the window's history, reference and save actions, all reading shared window state: the
 * current `result` bytes, the optional `displayResult`, and the `cancellation`, `capturePending`
 * and `closed` flags that block actions while a render or capture is running. A history entry
 * opens either by restoring its session or, for a matching linked angle of the current project, by
 * reactivating that angle with the stored photo. Close-ups and expansions are saved as new history
 * sessions and the list is refreshed. Saves write the displayed image, the raw result or a resized
 * format with the logo applied.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Microsoft.Web.WebView2.Core;
using WindowsPath = System.IO.Path;
using MediaColor = System.Windows.Media.Color;
using Microsoft.Web.WebView2.Wpf;

namespace CyteVan;

public partial class GeminiApiWindow : Window, IFloorPlanHost
{
    private bool OpenHistorySession(string id, bool preferLinkedAngle = false)
    {
        // Returning false tells callers such as the drawer handlers that nothing opened, so they
        // leave the drawer in place.
        if (cancellation is not null || closed || capturePending) return false;
        try
        {
            // A deleted entry is raised as an IOException so the catch below shows its message in
            // the status bar.
            if (RenderHistoryStore.IsDeleted(root, id)) throw new IOException("A imagem foi deletada do histórico.");
            var session = RenderHistoryStore.ReadSession(root, id);
            // Sessions without a stored key get one derived from their project name, so they can
            // still be compared with the current `projectKey`.
            var sessionProject = session.ProjectKey ?? GeminiProjectStore.KeyFromModel("modelo", session.ProjectName, "projeto");
            // A linked angle is looked up only on request and within the same project, and it must
            // match both view name and source hash. If the view has changed since the render, the
            // hash differs and the session is restored normally instead.
            var linked = preferLinkedAngle && sessionProject == projectKey
                ? LinkedSceneList.Items.OfType<LinkedScene>().FirstOrDefault(s => s.View == session.ViewName && s.Hash == session.SourceSha256)
                : null;
            if (linked is null) RestoreSession(session);
            else
            {
                // The linked path cannot work without the saved render, so a missing photo aborts
                // with a message rather than opening the angle empty.
                var photo = ReadSessionPhoto(session) ?? throw new IOException("A imagem renderizada deste ângulo não foi gravada.");
                ActivateLinkedScene(linked, LinkedStore.Read(linked), savedPreview: true, chosenPhoto: photo);
                Comparison.ViewMode = ImageViewMode.Photo;
                Status.Text = linked.Label + " aberto do histórico. " + photo.Warning;
            }
            return true;
        }
        catch (Exception ex) when (IsLinkedError(ex))
        {
            Status.Text = "Não foi possível abrir o item: " + ex.Message;
            return false;
        }
    }

    private async void OnRecentImage(object sender, RoutedEventArgs e)
    {
        // The drawer is dismissed only after the session opens successfully.
        if (sender is Button { Tag: string id } && await OpenHistorySessionSmoothAsync(id, preferLinkedAngle: true)) DismissDrawer(animate: false);
    }

    private void OnRecentCompare(object sender, RoutedEventArgs e)
    {
        // If the session has no after image, the handler stops here, leaving the drawer open and
        // the view mode unchanged.
        if (sender is not Button { Tag: string id } || !OpenHistorySession(id, preferLinkedAngle: true) || Comparison.AfterSource is null) return;
        DismissDrawer(animate: false);
        Comparison.ViewMode = ImageViewMode.Compare;
    }

    private void OnRecentMatrix(object sender, RoutedEventArgs e)
    {
        if (cancellation is not null || capturePending || sender is not FrameworkElement { Tag: string id }) return;
        try
        {
            var session = RenderHistoryStore.ReadSession(root, id);
            // Only renders from the current project that have a stored result file can become
            // references.
            if (session.ProjectKey != projectKey || session.ResultFile is null)
                throw new IOException("Esta imagem não pertence ao projeto atual ou não tem versão editável.");
            var resultBytes = File.ReadAllBytes(GeminiSessionStore.ResultPath(root, session));
            // The hash is checked only when the session recorded one. A mismatch means the file on
            // disk differs from what was generated.
            if (session.ResultSha256 is not null && RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(resultBytes)) != session.ResultSha256)
                throw new IOException("O arquivo da imagem gerada foi alterado e não pode ser usado com segurança.");
            CheckImage(resultBytes);
            SaveProjectReference(resultBytes, session.Prompt, session.SourceSha256);
            Status.Text = "Render pronto enviado para a matriz de referências.";
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            Status.Text = "Não foi possível usar a imagem: " + ex.Message;
        }
    }

    private async void OnHistory(object sender, RoutedEventArgs e)
    {
        try { await RefreshHistoryAsync(true); }
        catch (Exception ex) when (IsExpected(ex)) { Status.Text = "Não foi possível abrir o histórico: " + ex.Message; }
    }

    private void OnExportFormat(object sender, RoutedEventArgs e)
    {
        if (result is null || cancellation is not null) return;
        var format = SelectedFormat;
        // Formats without an aspect ratio have no resize step, so they use the ordinary save path
        // with its JPEG or PNG filter.
        if (format.AspectRatio is null)
        {
            OnSave(sender, e);
            return;
        }
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Imagem PNG|*.png",
            DefaultExt = ".png",
            AddExtension = true,
            FileName = OutputNames.For(project, view, format.Id + $"_{format.Width}x{format.Height}")
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The format is cut from `result`, not `displayResult`, and the logo is applied
            // afterwards. The file filter always offers PNG.
            var exported = RenderImageExport.ForFormat(result, format);
            File.WriteAllBytes(dialog.FileName, LogoOverlay.Apply(exported, resultLogo));
            Status.Text = "Versão " + format.Width + "x" + format.Height + " salva.";
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            Status.Text = "Não foi possível salvar o formato.";
        }
    }

    private async void OnSketch(object sender, RoutedEventArgs e)
    {
        // This uses the same busy checks as opening history, but tells the user why nothing
        // happened.
        if (result is null || closed || capturePending || cancellation is not null) { Status.Text = "Aguarde a renderização terminar antes de editar."; return; }
        try
        {
            var editor = new SketchWindow(root, SketchPalette.Load(root), LoadImage(result)) { Owner = this };
            // A cancelled sketch, or one without both a guide and a box, leaves the image
            // untouched.
            if (editor.ShowDialog() != true || editor.Guide is null || editor.Box is null) return;
            // The result is decoded again to get its pixel size, which turns the editor's box into
            // a selection on the full image.
            var bitmap = LoadImage(result);
            var local = LocalPhotoEdit.BoxSelection(bitmap.PixelWidth, bitmap.PixelHeight, editor.Box);
            await ApplyLocalEditAsync(editor.Instruction, editor.References, null, local, editor.Guide, "epaint");
        }
        catch (Exception ex) when (IsExpected(ex)) { Status.Text = "Não foi possível abrir o ePaint: " + ex.Message; Log.Error("epaint", ex); }
    }


    private async Task SaveCloseUpAsync(byte[] detail, byte[] image, string description, string model, string size)
    {
        try
        {
            // Decoding with OnLoad and re-encoding as PNG stores the close-up reference as PNG
            // whatever format `detail` arrived in.
            using var pngFrame = new MemoryStream(detail);
            var frame = System.Windows.Media.Imaging.BitmapFrame.Create(pngFrame, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(frame);
            using var pngStream = new MemoryStream(); encoder.Save(pngStream);
            var png = pngStream.ToArray();
            // An empty description gives "Close-up · sem descrição", and "janela" gives "Close-up
            // · janela".
            var prompt = "Close-up" + (description.Length > 0 ? " · " + description : " · sem descrição");
            var reference = GeminiSessionStore.Create(root, png, prompt, project, "Close-up · " + view, projectKey,
                SelectedFormat.Id, null, null);
            var saved = GeminiSessionStore.Import(root, reference, image);
            // The history write runs off the UI thread. Afterwards the window may have closed, so
            // `closed` is checked before touching controls.
            await Task.Run(() => RenderHistoryStore.Add(root, saved, model, size));
            if (!closed) { Status.Text = "Close-up salvo no histórico."; await RefreshHistoryAsync(false); }
        }
        catch (Exception ex) when (IsExpected(ex)) { if (!closed) Status.Text = "Close-up gerado, mas o histórico falhou: " + ex.Message; }
    }

    /// <summary>
    /// Opens the post editor on the shown result with the window's own helpers: the logo editor,
    /// close-up location and generation on that result, and the project's gallery with the AI and
    /// expansion requests. From the Close-up item it opens the close-up page on the result's scene.
    /// </summary>
    private void OnOpenPostEditor(object sender, RoutedEventArgs e)
    {
        if (closed || result is not { } image) return;
        try
        {
            PostEditor.Open(this, image, resultLogo, project, view, ConfigureEditorLogo,
                (description, token) => LocateCloseUpAsync(image, description, token),
                sender is MenuItem { Tag: "closeup" } ? EffectiveStudioScene ?? SelectedScene.Scene : null,
                (request, token) => GenerateCloseUpAsync(image, request, token),
                PostHost.ForProject(root, projectKey, Ask, ExpandForPostAsync, source));
        }
        catch (Exception ex) when (IsExpected(ex)) { Status.Text = "Não foi possível abrir o editor: " + ex.Message; }
    }

    /// <summary>Opens the video studio on the project's gallery; its clips are kept in the project folder.</summary>
    private void OnOpenVideoStudio(object sender, RoutedEventArgs e)
    {
        if (closed) return;
        try
        {
            VideoStudioWindow.Open(this, Path.Combine(GeminiProjectStore.Folder(root, projectKey), "videos"),
                PostHost.ForProject(root, projectKey, Ask, ExpandForPostAsync, source), project, () => ApiKey.Password);
        }
        catch (Exception ex) when (IsExpected(ex)) { Status.Text = "Não foi possível abrir o estúdio de vídeo: " + ex.Message; }
    }

    private async Task<byte[]> ExpandForPostAsync(byte[] padded, string ratio, CancellationToken token)
    {
        var key = GeminiAccess.ReadKey(ApiKey.Password);
        var model = SelectedModel;
        var size = SelectedSize;
        // Generation errors are not caught here and reach the caller. Only history failures below
        // are caught.
        var generated = await GeminiImageClient.ExpandAsync(key, model, size, padded, ratio, token);
        try
        {
            var reference = GeminiSessionStore.Create(root, padded, "Expandir " + ratio + " · sem descrição", project,
                "Expandir " + ratio + " — " + view, projectKey, SelectedFormat.Id, null, null);
            var saved = GeminiSessionStore.Import(root, reference, generated.Image);
            await Task.Run(() => RenderHistoryStore.Add(root, saved, model, size));
            if (!closed) { Status.Text = "Expansão direta salva no histórico."; await RefreshHistoryAsync(false); }
        }
        catch (Exception ex) when (IsExpected(ex)) { if (!closed) Status.Text = "Expansão gerada, mas o histórico falhou: " + ex.Message; }
        // The expanded image is returned even when saving it to history failed.
        return generated.Image;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (result is null) return;
        // This saves the displayed version when one exists, otherwise the raw result.
        var output = displayResult ?? result;
        // The extension comes from the image bytes. Only ".jpeg" selects the JPEG filter, and
        // anything else falls to PNG.
        var extension = GeminiSessionStore.ImageExtension(output);
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = extension == ".jpeg" ? "Imagem JPEG|*.jpg;*.jpeg" : "Imagem PNG|*.png",
            DefaultExt = extension,
            AddExtension = true,
            FileName = OutputNames.For(project, view, null)
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllBytes(dialog.FileName, output);
            // The message reflects the logo setting, not a check of the bytes written.
            Status.Text = resultLogo.Settings.Enabled ? "Imagem salva com logo." : "Imagem salva.";
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            Status.Text = "Não foi possível salvar a imagem.";
        }
    }

    private void OnSaveClean(object sender, RoutedEventArgs e)
    {
        if (result is null) return;
        // Unlike OnSave, PNG is chosen only for ".png" and every other extension falls to JPEG.
        var extension = GeminiSessionStore.ImageExtension(result);
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = extension == ".png" ? "Imagem PNG|*.png" : "Imagem JPEG|*.jpg;*.jpeg",
            DefaultExt = extension,
            AddExtension = true,
            FileName = OutputNames.For(project, view, "original")
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllBytes(dialog.FileName, result); Status.Text = "Imagem original salva sem logo.";
        }
        catch (Exception ex) when (IsExpected(ex)) { Status.Text = "Não foi possível salvar a imagem original."; }
    }
    /// <summary>
    /// Only these exception types are reported in the status bar. Any other type escapes the
    /// handlers' catch blocks.
    /// </summary>
    private static bool IsExpected(Exception ex) => ex is IOException or UnauthorizedAccessException or ArgumentException
        or System.Text.Json.JsonException or NotSupportedException or InvalidOperationException or FormatException
        or System.Security.Cryptography.CryptographicException or KeyNotFoundException;
}
