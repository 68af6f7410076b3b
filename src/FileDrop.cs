/*
 * Filters a dragged file list down to existing files with allowed extensions, and wires drag
 * handlers onto any element. Hook calls Files twice: once on drag-over to choose the copy or none
 * cursor, and once on drop to hand the surviving paths to the callback. Both calls are gated by
 * the optional enabled check.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace CyteVan
{
    /// <summary>
    /// Largar ficheiros arrastando do Explorador para cima do painel — imagens, para a referência do estilo. Cada janela pendura-se pelo seu; a lógica, não.
    /// </summary>
    internal static class FileDrop
    {
        /// <summary>
        /// Lowercase and with the dot, because file extensions are lowercased before comparison.
        /// "Foto.JPG" matches ".jpg".
        /// </summary>
        private static readonly string[] Images = [".jpg", ".jpeg", ".png"];

        internal static string[] Files(DragEventArgs e, string[]? extensions = null)
        {
            // Drags that carry no file list yield an empty array.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)
                || e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
                return Array.Empty<string>();
            // A custom extensions list must also be lowercase with a leading dot to match.
            return paths.Where(file => File.Exists(file)
                    && (extensions ?? Images).Contains(Path.GetExtension(file).ToLowerInvariant())).ToArray();
        }

        /// <summary>Pendura o comportamento num painel: <paramref name="enabled"/> impede de aceitar quando a janela está ocupada.</summary>
        internal static void Hook(UIElement target, Action<string[]> dropped, Func<bool>? enabled = null, string[]? extensions = null)
        {
            target.AllowDrop = true;
            target.PreviewDragOver += (_, e) =>
            {
                // Non-file drags are left unhandled, so other handlers still see them.
                if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
                e.Effects = (enabled?.Invoke() ?? true) && Files(e, extensions).Length > 0
                    ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };
            target.PreviewDrop += (_, e) =>
            {
                var files = Files(e, extensions);
                // Files is checked again at drop time. A rejected drop stays unhandled, so the
                // element's normal drop handling still runs.
                if (files.Length == 0 || !(enabled?.Invoke() ?? true)) return;
                e.Handled = true;
                dropped(files);
            };
        }
    }
}
