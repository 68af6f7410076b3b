/*
 * Approved camera angles and the photo sequence strip of the render window. Approved angles are
 * JSON files read from the project folder or a session folder; ReadApprovedInputs accepts one only
 * after matching its session and reference hashes against the current project. SetLiveViews stores
 * the Revit view names that are currently open and rebuilds the strip. UpdatePhotoSequence finds a
 * parent result, lists that result and its direct children from sequenceRows, and then refreshes
 * the linked-angle buttons. visiblePhotoViews is cleared at the start of each rebuild and is read
 * by UpdateLinkedButton. Thumbnails are cached by history id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;


namespace CyteVan;

public partial class GeminiApiWindow : Window, IFloorPlanHost
{
    private (string ProjectKey, string ViewHash, ApprovedAngle approval)? restoredApproval;
    /// <summary>
    /// Null until SetLiveViews runs, and while it is null ViewExists counts every view as present.
    /// While it names a project other than projectKey, ViewExists counts no view as present.
    /// </summary>
    private string liveProject;
    private HashSet<string> liveViewNames = [];
    /// <summary>
    /// Case-insensitive, so a photo of "Sala" also hides the angle button for "SALA".
    /// </summary>
    private readonly HashSet<string> visiblePhotoViews = new(StringComparer.OrdinalIgnoreCase);
    private string sequenceProject;
    /// <summary>
    /// Each render result paired with the session id of the approved angle it came from, or null
    /// when it has none.
    /// </summary>
    private List<(RenderHistoryEntry entry, string parent)> sequenceRows;
    /// <summary>
    /// Also caches null for thumbnails that failed to load, so a broken card is not read again on
    /// every rebuild.
    /// </summary>
    private readonly Dictionary<string, ImageSource> photoThumbnails =
        new(StringComparer.OrdinalIgnoreCase);
    private string atmosphereNote;
    private string atmosphereLabel;
    private bool atmosphereStop;
    private bool atmosphereRunning;
    private string lastEditError;
    private readonly StringBuilder chatHistory = new();
    private readonly List<ChatPhoto> sentPhotos = [];
    private readonly List<ChatPhoto> draftPhotos = [];
    private int nextPhoto;
    private ChatReply chatProposal;
    private byte[] proposedPhoto;
    private string chatPromptProposal;
    private string promptBeforeChat;
    private const int ChatPromptLimit = 7000;
    private byte[] chatSceneOrigin;
    private byte[] chatSceneJpeg;
    private const int ChatHistoryLimit = 6000;
    private byte[] manualCropOriginal;
    private byte[] manualCropApplied;
    private FrameworkElement activePage;
    private Button drawerLauncher;
    private AreaSpecifications areaEditor;
    private readonly DispatcherTimer studioSaveTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool drawerClosing;
    private Point? recentDragStart;
    private const string FavoriteDragFormat = "BraveRex.HistoryId";
    private readonly DispatcherTimer timingTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Stopwatch operationClock = new();
    private TimingProfile measuredProfile;
    private TimeEstimate currentEstimate;
    private const double FovWideRequest = 2.0;
    private byte[] fovBase;
    private BitmapSource fovBaseImage;
    private WideCapture fovWide;
    private BitmapSource fovWideImage;
    private byte[] fovApplied;
    private double fovAppliedFactor;
    private bool fovLoading;
    private bool fovSyncing;
    private DispatcherTimer fovTimer;
    private const int FovProxySide = 1600;
    private BitmapSource fovBaseProxy;
    private BitmapSource fovWideProxy;
    private bool fovFrameQueued;
    private DispatcherTimer googleStatusTimer;
    private const int DecodedKeep = 3;
    private bool importingFiles;
    private LinkedScene openedLinkedScene;
    private bool savedAnglePreview;
    private ImageViewMode linkedViewMode;
    private bool updatingAngleTabs;
    private OriginalCapture angleOriginal;
    private bool restoredFullAnglePhoto;
    private const double MaskMaxPixels = 4_000_000;
    private const int MaskMinSide = 512;
    private readonly Dictionary<(string project, string room, string view), AnglePhoto> unsavedPhotos = [];
    private bool updatingPhotoVersions;
    private string appliedPresetId;
    private bool defaultPresetPending;
    private ReviewResult currentReview;
    private byte[] reviewedPhoto;
    private const string NoRoom = "Sem ambiente";
    private readonly HashSet<string> expandedRooms = new(StringComparer.OrdinalIgnoreCase);
    private string roomsProject;
    private string roomAutoExpanded;
    private readonly HashSet<int> minimizedSteps = [];
    private readonly Dictionary<int, string> stepSubText = [];
    private bool stepCardsReady;
    private bool analysisDone;
    private DispatcherTimer statusTimer;
    private TimeSpan? statusLife;
    private bool studioReady;
    private bool synchronizingStudio;
    private TabItem previousStudioTab;
    private byte[] detectedSceneCapture;
    private string detectedScene;
    private Grid tourLayer;
    private int tourIndex;
    private CheckBox tourNever;
    private PluginUpdates.Available pendingUpdate;
    private bool syncingQuality;
    private bool uninstallStarted;
    private readonly string root;
    private readonly IGeminiRenderer renderer;
    private readonly IGeminiPromptAnalyzer analyzer;
    private readonly GeminiKeyStore keyStore;
    private GeminiPromptSuggestion pendingSuggestion;
    private string projectKey;
    private GeminiProjectReference projectReference;
    private string resultPrompt;
    private string currentResultSessionId;
    private string restoredFinishes;
    private bool sessionInputsUnavailable;
    private byte[] source;
    private string project;
    private string view;
    private byte[] result;
    private CancellationTokenSource cancellation;
    private bool closed;
    private bool capturePending;
    private IRenderViewBridge revitBridge;
    private int historyRefreshVersion;
    private LogoSnapshot professionalLogo;
    private LogoSnapshot resultLogo;
    private byte[] displayResult;
    private bool restoringFormat;
    private bool analysisRunning;
    private string[] selectedSpecs;
    private string projectDirections;
    private string specificationTab;
    private bool loadingCaptureMode;

    /// <summary>
    /// One file per linked scene in the project folder, for example scene 3 maps to
    /// "Angulo-aprovado-3.json".
    /// </summary>
    private string ApprovedAnglePath(LinkedScene scene) => Path.Combine(
        GeminiProjectStore.Folder(root, projectKey),
        $"Angulo-aprovado-{scene.Number}.json");

    private ApprovedAngle ReadApprovedAngle(string path)
    {
        // A missing file yields null so callers can fall through to the next source of a parent.
        if (!File.Exists(path)) return null;
        var json = File.ReadAllText(path);
        // Property names match case-insensitively. A document that deserializes to null raises
        // IOException instead of returning null.
        return JsonSerializer.Deserialize<ApprovedAngle>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        }) ?? throw new IOException("O arquivo do angulo aprovado esta vazio.");
    }

    /// <summary>Reads the approved angle and proves it still belongs to this project, its current
    /// capture and its current project reference.</summary>
    private (GeminiSession session, GeminiProjectReference reference) ReadApprovedInputs(
        ApprovedAngle approval)
    {
        // Both records are loaded by the ids stored in the approval.
        var approvedSession = RenderHistoryStore.ReadSession(root, approval.SessionId);
        var reference = GeminiProjectStore.LoadReference(root, projectKey, approval.ReferenceId);
        // Three checks must all pass. The session belongs to the current project, the reference
        // was built from the same source capture, and the session's result hash equals the SHA-256
        // hex of the reference image bytes, so a reference image changed after approval is
        // rejected.
        if (approvedSession.ProjectKey != projectKey
            || reference.SourceSha256 != approvedSession.SourceSha256
            || approvedSession.ResultSha256 != RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(reference.Image)))
        {
            throw new IOException("O angulo aprovado nao corresponde mais ao projeto atual. Gere uma foto final nova.");
        }
        CheckImage(reference.Image);
        return (RenderSessionSettings.InputSession(root, approvedSession), reference);
    }

    internal void SetLiveViews(string key, IEnumerable<string> names)
    {
        // An unchanged project and view set skips the rebuild. SetEquals uses the existing set's
        // comparer.
        if (liveProject == key && liveViewNames.SetEquals(names)) return;
        liveProject = key;
        // Rebuilt case-insensitive on every real change.
        liveViewNames = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        UpdatePhotoSequence();
    }

    /// <summary>A stored angle may only be shown when its exact Revit view still exists.</summary>
    private bool ViewExists(string name) =>
        liveProject == null || (liveProject == projectKey && liveViewNames.Contains(name));

    /// <summary>A linked angle's button is shown while its Revit view exists, unless a photo of that
    /// view is already shown in the sequence and the angle is not the one currently opened.</summary>
    private void UpdateLinkedButton(ListBoxItem item, LinkedScene scene)
    {
        // The opened scene counts as current only while no result is shown. Once a result appears,
        // its button hides like the others if the view already has a photo.
        var current = openedLinkedScene?.Number == scene.Number && result == null;
        item.Visibility = ViewExists(scene.View)
            && (current || !visiblePhotoViews.Contains(scene.View))
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Builds one project's render lineage: each result paired with the session of the
    /// approved angle it was generated from, skipping detached photos.</summary>
    private List<(RenderHistoryEntry entry, string parent)> ReadPhotoSequence(string key)
    {
        var sequence = new List<(RenderHistoryEntry, string)>();
        // Photos marked detached for this project are left out of the lineage.
        var detached = new LinkedScenesStore(root, key).DetachedPhotos();
        foreach (var entry in RenderHistoryStore.ProjectSequence(root, key))
        {
            try
            {
                if (detached.Contains(entry.Id)) continue;
                // Each session folder may hold its own approval, and its SessionId becomes the
                // entry's parent. Without that file the parent is null and the entry is a root.
                var approval = ReadApprovedAngle(Path.Combine(
                    GeminiSessionStore.Folder(root, entry.Id), "angulo-aprovado.json"));
                sequence.Add((entry, approval?.SessionId));
            }
            catch (Exception exception) when (IsLinkedError(exception))
            {
                // An unreadable approval skips only this photo.
            }
        }
        return sequence;
    }

    /// <summary>The second buttons row follows direct render lineage: the parent result and its direct
    /// children, or one lane per room when the project has several rooms.</summary>
    private void UpdatePhotoSequence()
    {
        // Returns quietly while the strip element does not exist yet.
        if (PhotoSequence == null) return;
        PhotoSequence.Children.Clear();
        visiblePhotoViews.Clear();
        // Read in finally, so it must stay null on every early return.
        string activationParent = null;
        try
        {
            // Returning here still runs finally, which leaves the strip empty but refreshes the
            // buttons.
            if (sequenceProject != projectKey) return;
            // When the current result is not listed, FirstOrDefault gives a default tuple whose
            // parent is null.
            var row = sequenceRows.FirstOrDefault(row => row.entry.Id == currentResultSessionId);
            var parent = row.parent;
            // Parent precedence: the current result's own parent, then the current result itself
            // if others descend from it, then the opened linked scene's approval, then the
            // project-level approval.
            if (parent == null && currentResultSessionId != null
                && sequenceRows.Any(row => row.parent == currentResultSessionId))
                parent = currentResultSessionId;
            if (parent == null && openedLinkedScene != null)
                parent = ReadApprovedAngle(ApprovedAnglePath(openedLinkedScene))?.SessionId;
            if (parent == null)
                parent = ReadApprovedAngle(Path.Combine(
                    GeminiProjectStore.Folder(root, projectKey), "angulo-aprovado.json"))?.SessionId;

            var rooms = ProjectRooms.Load(root, projectKey);
            // Projects with several rooms get one lane per room, and the parent is passed along
            // even when null.
            if (rooms.Multi)
            {
                activationParent = parent;
                BuildRooms(rooms, parent);
                return;
            }
            if (parent == null) return;

            activationParent = parent;
            // The parent may be detached or unlisted, leaving this null. The "Original" step is
            // then skipped, but numbering still starts at 2.
            var directResult = sequenceRows.FirstOrDefault(row => row.entry.Id == parent).entry;
            var columns = 1;
            if (directResult != null) Card(directResult, "Original");
            // Example: parent P with children A and B gives "Original", "2 · A-view", "3 ·
            // B-view". Children whose Revit view is gone are dropped, and so is a row naming
            // itself as parent.
            foreach (var childRow in sequenceRows.Where(row =>
                         row.parent == parent && row.entry.Id != parent && ViewExists(row.entry.ViewName)))
            {
                var child = childRow.entry;
                Card(child, (++columns) + " · " + childRow.entry.ViewName);
            }

            var newButton = RoomButton("+", true);
            newButton.ToolTip = "Gerar um angulo independente a partir do projeto Revit";
            // The "+" button is always appended after a non-empty single-room sequence.
            newButton.Click += (_, _) => AddRoom();
            PhotoSequence.Children.Add(newButton);
        }
        catch (Exception exception) when (IsLinkedError(exception))
        {
            // Linked-store failures are reported in the status bar. Any other exception still runs
            // finally and then propagates.
            Status.Text = "Nao foi possivel atualizar a sequencia: " + exception.Message;
        }
        finally
        {
            // Refresh the linked angle buttons and the strip after every outcome.
            foreach (var scene in LinkedSceneList.Items.Cast<LinkedScene>())
            {
                // Items with no generated container, such as virtualized ones, are skipped.
                if (LinkedSceneList.ItemContainerGenerator.ContainerFromItem(scene) is ListBoxItem item)
                    UpdateLinkedButton(item, scene);
            }
            // A comparison reference is set only when a parent is known and the shown result is
            // not that parent.
            Comparison.ReferenceSource = activationParent != null
                && activationParent != currentResultSessionId
                    ? MatrixPreview.Source
                    : null;
            ViewStrip.Visibility = Visibility.Visible;
            // The hint shows while at most one button exists in total, for example only the "+"
            // with no linked scenes.
            ViewStripHint.Visibility = PhotoSequence.Children.Count
                + LinkedSceneList.Items.Count > 1 ? Visibility.Collapsed : Visibility.Visible;
            HighlightRecentSoon();
        }
    }

    private ImageSource PhotoThumbnail(RenderHistoryEntry entry)
    {
        // Cached null entries return immediately without a retry.
        if (photoThumbnails.TryGetValue(entry.Id, out var cached)) return cached;
        ImageSource value = null;
        try
        {
            // Only the listed I/O, access, format and JSON errors give a null thumbnail, and other
            // exceptions propagate.
            value = new RenderHistoryCard(root, entry).Thumbnail;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidOperationException or NotSupportedException or JsonException) { }
        photoThumbnails[entry.Id] = value;
        return value;
    }
}
