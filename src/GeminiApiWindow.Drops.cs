/*
 * File drops of the window: photos dropped on the chat composer become draft photos of the next
 * chat turn (numbered after the photos already in the conversation), and an image dropped on the
 * quality-reference preview is loaded as the project reference.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace CyteVan;

public partial class GeminiApiWindow
{
    private static readonly string[] ChatDropExtensions = [".png", ".jpg", ".jpeg"];

    private void HookChatDrop() =>
        FileDrop.Hook(ChatComposer, AddDraftPhotos, () => cancellation == null && !capturePending, ChatDropExtensions);

    private void AddDraftPhotos(string[] paths)
    {
        foreach (var path in paths)
        {
            try
            {
                var photo = new ChatPhoto(sentPhotos.Count + draftPhotos.Count + 1, MaterialReferenceImages.ForChat(File.ReadAllBytes(path)));
                var thumbnail = new BitmapImage();
                thumbnail.BeginInit();
                thumbnail.CacheOption = BitmapCacheOption.OnLoad;
                thumbnail.DecodePixelHeight = 48;
                thumbnail.StreamSource = new MemoryStream(photo.Jpeg);
                thumbnail.EndInit();
                thumbnail.Freeze();
                draftPhotos.Add(photo);
                DraftPhotos.Children.Add(new Image { Source = thumbnail, Height = 48, Margin = new Thickness(0, 0, 4, 4), ToolTip = "#" + photo.Number + " " + Path.GetFileName(path) });
            }
            catch (Exception error) when (IsExpected(error) || error is NotSupportedException)
            {
                Status.Text = "The photo could not be added: " + error.Message;
            }
        }
    }

    /// <summary>The first dropped file is loaded as the quality reference.</summary>
    private void DroppedPaths(string[] paths) => LoadMatrixFile(paths[0]);
}
