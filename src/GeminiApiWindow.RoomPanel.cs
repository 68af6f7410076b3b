/*
 * Builds the room-grouped photo panel of the render window and holds the option tables, status
 * colors and small handlers that forward to tour, layout and history methods. BuildRooms walks
 * sequenceRows, groups each root render under the room that lists it, and appends headers, cards
 * and add buttons to PhotoSequence. Card builds one clickable thumbnail button whose context menu
 * can recapture or unlink its render. Both methods add view names to visiblePhotoViews, including
 * for collapsed rooms that show no cards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CyteVan;

public partial class GeminiApiWindow : Window, IFloorPlanHost
{
    /// <summary>
    /// The player is static and lazy, so the embedded wav stream is read only on first use and then
    /// shared by every window.
    /// </summary>
    private static readonly Lazy<System.Media.SoundPlayer> completionTone = new(() => new System.Media.SoundPlayer(typeof(GeminiApiWindow).Assembly.GetManifestResourceStream("CyteVan.Assets.generation-complete.wav")));

    private void OnSizeChanged(object sender, EventArgs args)
    {
        ApplyArea();
    }

    private void PickStudio(string scene)
    {
        SelectStudioScene(scene);
    }

    private static readonly Brush StatusOk = Frozen(Color.FromRgb(60, 196, 107));
    private static readonly Brush StatusWarn = Frozen(Color.FromRgb(242, 183, 43));
    private static readonly Brush StatusDown = Frozen(Color.FromRgb(229, 72, 77));
    private static readonly object DecodedLock = new();
    /// <summary>
    /// LinkedList is not thread-safe by itself; DecodedLock is the dedicated object to lock on
    /// around it.
    /// </summary>
    private static readonly LinkedList<(string Path, BitmapImage Image)> Decoded = new();
    private static readonly Color ReviewRed = Color.FromRgb(214, 69, 69);
    private static readonly Color ReviewAmber = Color.FromRgb(212, 150, 30);
    private static readonly Color ReviewBlue = Color.FromRgb(61, 123, 217);
    private static readonly Color ReviewGreen = Color.FromRgb(60, 196, 107);
    public static readonly DependencyProperty StudioBackdropSourceProperty =
        DependencyProperty.Register(nameof(StudioBackdropSource), typeof(ImageSource), typeof(GeminiApiWindow));

    private void NextStep(object sender, RoutedEventArgs args)
    {
        NextTourStep();
    }

    /// <summary>
    /// Clamped at zero, so going back from the first step re-renders that same step: index 0 gives
    /// Max(0, -1) = 0.
    /// </summary>
    private void PreviousTourStep(object sender, RoutedEventArgs args)
    {
        tourIndex = Math.Max(0, tourIndex - 1);
        RenderTourStep();
    }

    private void CloseTour(object sender, RoutedEventArgs args)
    {
        EndTour(false);
    }

    private string ApiKeyValue()
    {
        return ApiKey.Password;
    }

    /// <summary>
    /// Only the free-choice value keeps its label; any other value gets a prefix, so "2K" becomes
    /// "Force 2K".
    /// </summary>
    internal static string SpecLabel(string value) => value == SpecChoices[0][0] ? ProjectRenderWorkflow.FreeChoice : "Force " + value;

    private void RefreshHistory()
    {
        RenderHistoryStore.Reconcile(root);
    }

    /// <summary>
    /// The key is read from the password box on every request, so an edited key is used by the next
    /// call.
    /// </summary>
    private Task<System.Text.Json.JsonElement> Ask(PostAiRequest request, System.Threading.CancellationToken token)
    {
        return PostAi.AskAsync(GeminiAccess.ReadKey(ApiKey.Password), request, token);
    }

    /// <summary>
    /// Five option rows; the first four start with the free choice that SpecLabel compares against,
    /// while the last row starts with "Off" and offers no free choice.
    /// </summary>
    private static readonly string[][] SpecChoices =
    {
        new[] { ProjectRenderWorkflow.FreeChoice, "1K", "2K", "4K" },
        new[] { ProjectRenderWorkflow.FreeChoice, "Auto", "16:9" },
        new[] { ProjectRenderWorkflow.FreeChoice, "Minimal", "Low", "Medium", "High" },
        new[] { ProjectRenderWorkflow.FreeChoice, "On", "Off" },
        new[] { "Off", "On", "High" }
    };
    private static readonly string AnglePrompt = ProjectRenderWorkflow.NewAnglePrompt;
    private void BuildRooms(ProjectRooms rooms, string active)
    {
        // A project change resets expansion so rooms from the previous project do not stay open.
        if (roomsProject != projectKey) { roomsProject = projectKey; expandedRooms.Clear(); roomAutoExpanded = null; }
        var known = new HashSet<string>(sequenceRows.Select(row => row.entry.Id), StringComparer.Ordinal);
        // Roots come from the rows; the active root is added even without a row, but the known
        // filter below drops it unless it is an entry id.
        var current = sequenceRows.Where(row => row.parent != null).Select(row => row.parent).Distinct().ToList();
        if (active != null && !current.Contains(active)) current.Add(active);
        var assigned = new HashSet<string>(rooms.Rooms.SelectMany(room => room.Roots), StringComparer.Ordinal);
        var groups = rooms.Rooms.Select(room => (room.Name, current: room.Roots.Where(known.Contains).ToList())).ToList();
        // Unsorted holds known roots that no room lists, and it is placed first only when
        // non-empty: with roots A and B and a room listing only A, the groups are Unsorted [B] and
        // then that room [A].
        var unsorted = current.Where(id => known.Contains(id) && !assigned.Contains(id)).ToList();
        if (unsorted.Count > 0) groups.Insert(0, (ProjectRenderWorkflow.UnsortedRoom, unsorted));
        // FirstOrDefault on a tuple list yields a default tuple whose Name is null, so an active
        // root found in no group leaves activeRoom null.
        var activeRoom = active == null ? null : groups.FirstOrDefault(group => group.current.Contains(active)).Name;
        // Auto-expansion happens once per active root, so a room the user collapsed stays
        // collapsed on later rebuilds until the active root changes.
        if (activeRoom != null && roomAutoExpanded != active) { expandedRooms.Add(activeRoom); roomAutoExpanded = active; }
        foreach (var group in groups)
        {
            // Drafts are rows that share a root but are not the root, and whose view still exists.
            var drafts = group.current.ToDictionary(id => id, id => sequenceRows.Where(row => row.parent == id && row.entry.Id != id && ViewExists(row.entry.ViewName)).ToList());
            var expanded = expandedRooms.Contains(group.Name);
            // The header count adds roots and drafts: two roots with one and two drafts show 5.
            PhotoSequence.Children.Add(RoomHeader(group.Name, group.current.Count + drafts.Values.Sum(list => list.Count), expanded));
            if (!expanded)
            {
                // Collapsed rooms create no cards but still mark their views as visible; First
                // finds a row because each id passed the known filter.
                foreach (var id in group.current)
                {
                    visiblePhotoViews.Add(sequenceRows.First(row => row.entry.Id == id).entry.ViewName);
                    foreach (var draft in drafts[id]) visiblePhotoViews.Add(draft.entry.ViewName);
                }
                continue;
            }
            if (group.current.Count == 0)
            {
                PhotoSequence.Children.Add(new TextBlock { Text = "Drag a photo here", TextWrapping = TextWrapping.Wrap, FontSize = 11.0, Opacity = 0.7, Width = 150.0, Margin = new Thickness(4, 0, 0, 8) });
                continue;
            }
            foreach (string id in group.current)
            {
                Card(sequenceRows.First(row => row.entry.Id == id).entry, "Latest " + group.Name);
                // Card always appends its button last, so the last child is the card just built
                // and the move item goes to the top of its menu.
                if (PhotoSequence.Children[PhotoSequence.Children.Count - 1] is Button card && card.ContextMenu != null)
                {
                    string rootId = id;
                    var move = new MenuItem { Header = "Move to different room" };
                    move.Click += (_, _) => MoveToRoom(rootId);
                    card.ContextMenu.Items.Insert(0, move);
                }
                // The root counts as 1, so drafts are labelled from 2: the first draft reads "2 -
                // " plus its view name.
                int number = 1;
                foreach (var draft in drafts[id]) Card(draft.entry, (++number) + " - " + draft.entry.ViewName);
            }
            // The add-angle button targets the last root listed in the room.
            string last = group.current[group.current.Count - 1];
            var angle = RoomButton("+ Add angle in " + group.Name, true);
            angle.Click += (_, _) => NewAngleInRoom(last);
            PhotoSequence.Children.Add(angle);
        }
        var add = RoomButton("+ Add room", true);
        add.Click += (_, _) => AddRoom();
        PhotoSequence.Children.Add(add);
    }

    private void Card(RenderHistoryEntry entry, string label)
    {
        visiblePhotoViews.Add(entry.ViewName);
        var stack = new StackPanel();
        var thumbnail = PhotoThumbnail(entry);
        if (thumbnail != null)
        {
            stack.Children.Add(new Border { CornerRadius = new CornerRadius(6), ClipToBounds = true, Height = 84.0, Margin = new Thickness(0, 0, 0, 4), Child = new Image { Source = thumbnail, Stretch = Stretch.UniformToFill } });
        }
        var row = new DockPanel();
        row.Children.Add(new TextBlock { Text = "Open", FontSize = 10.0, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(60, 196, 107)) });
        row.Children.Add(new TextBlock { Text = label, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 12.0, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(row);
        // Tag carries the entry id so the card can be matched to its render later.
        var card = new Button { Content = stack, HorizontalContentAlignment = HorizontalAlignment.Stretch, Width = 150.0, Padding = new Thickness(5), Margin = new Thickness(0, 0, 0, 6), ToolTip = label + " - " + entry.ViewName, Tag = entry.Id };
        card.SetResourceReference(Control.BackgroundProperty, "CyteVan.SurfaceSoft");
        card.SetResourceReference(Control.BorderBrushProperty, "CyteVan.BorderSoft");
        card.SetResourceReference(Control.ForegroundProperty, "CyteVan.InkSoft");
        // The current result session replaces the soft colors with the highlight resources.
        if (entry.Id == currentResultSessionId) { card.SetResourceReference(Control.BackgroundProperty, "CyteVan.Highlight"); card.SetResourceReference(Control.ForegroundProperty, "CyteVan.HighlightText"); }
        var unlinkMenu = new MenuItem { Header = "Unlink" };
        var recaptureMenu = new MenuItem { Header = "Recapture" };
        // Recapture runs only when the session opens.
        recaptureMenu.Click += (_, _) => { if (OpenHistorySession(entry.Id, true)) OnRecapture(recaptureMenu, new RoutedEventArgs()); };
        card.ContextMenu = new ContextMenu { Items = { recaptureMenu, unlinkMenu } };
        unlinkMenu.Click += (_, _) =>
        {
            // Unlinking is ignored once the window is closed, while a cancellation source exists
            // or while a capture is pending.
            if (closed || cancellation != null || capturePending) return;
            try
            {
                var original = RenderHistoryStore.ReadSession(root, entry.Id);
                // The linked scene must match both the source hash and the view, and it is dropped
                // when its approved angle does not belong to this entry's current root.
                var scene = LinkedStore.List().FirstOrDefault(item => item.Hash == original.SourceSha256 && item.View == entry.ViewName);
                string currentRoot = sequenceRows.FirstOrDefault(row => row.entry.Id == entry.Id).parent;
                if (scene != null && ReadApprovedAngle(ApprovedAnglePath(scene))?.SessionId != currentRoot) scene = null;
                UnlinkView(scene, entry, currentRoot);
            }
            catch (Exception problem) when (IsLinkedError(problem)) { Status.Text = problem.Message; }
        };
        // A successful open switches the comparison to photo mode before the sequence is rebuilt.
        card.Click += (_, _) => { if (OpenHistorySession(entry.Id, true)) { Comparison.ViewMode = ImageViewMode.Photo; UpdatePhotoSequence(); } };
        PhotoSequence.Children.Add(card);
    }

    private sealed record ApprovedAngle(string SessionId, string ReferenceId);
    private sealed partial record AnglePhoto(byte[] Clean, byte[] Display, LogoSnapshot Logo, string Prompt, string SessionId, string Warning = "");
    /// <summary>
    /// Each known settings key maps to its own label and any other key becomes the generic
    /// reference label, one per line: idea and "x" give the base idea label, a newline, then the
    /// reference label.
    /// </summary>
    internal static string Join(IEnumerable<string> keys) => string.Join("\n", keys.Select(key => key == ProjectSettings.KeyIdea ? ProjectRenderWorkflow.BaseIdeaLabel : key == ProjectSettings.KeyReference ? ProjectRenderWorkflow.FirstReferenceLabel : key == ProjectSettings.KeyPrevious ? ProjectRenderWorkflow.PreviousLabel : key == ProjectSettings.KeyLogo ? ProjectRenderWorkflow.LogoLabel : ProjectRenderWorkflow.ReferenceLabel));
}
