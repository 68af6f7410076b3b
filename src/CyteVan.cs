/*
 * Sends text and image requests to a Gemini model and keeps render sessions as folders on disk.
 * GeminiPromptClient builds the JSON payloads and posts them through a shared HttpClient, then
 * joins the non-thought text parts of the first candidate into a suggestion. GeminiSessionStore
 * gives each session a timestamped id and stores the source image, prompt and a camelCase session
 * JSON in that session's folder. A root-level pointer file names the latest session, and
 * ReadLatest follows it. Import later adds a result image to an existing session folder and
 * rewrites its JSON. That session JSON must already exist, so Create must run before Import.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Matrix3D = System.Windows.Media.Media3D.Matrix3D;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Mouse = System.Windows.Input.Mouse;
using Point = System.Windows.Point;
using Window = System.Windows.Window;
using WindowStartupLocation = System.Windows.WindowStartupLocation;

namespace CyteVan
{
    public sealed partial class GeminiPromptClient : IGeminiPromptAnalyzer
    {
        private readonly HttpClient http;
        private readonly Func<string>? analysisDepth;

        public const string AnalysisProfile = "architecture-three-levels-v7";
        public const string AnalysisModel = "gemini-3.1-pro-preview";
        internal const string UtilityModel = "gemini-3.6-flash";

        /// <summary>
        /// One client shared by CreateDefault and SuggestPlacement. Redirects are turned off, and
        /// the timeout is infinite, so a request ends only by completing, failing or being
        /// cancelled through the token passed to SendAsync.
        /// </summary>
        private static readonly HttpClient DefaultClient = new(new HttpClientHandler
        {
            AllowAutoRedirect = false
        })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        /// <summary>
        /// Fixed analysis guidance that is only concatenated into Instructions below.
        /// </summary>
        private static readonly string VisualAnalysisInstructions =
            "The first image is the exact V-Ray base. The second image is the same view after the <=24px red transparent outline. " +
            "The third image is the same view after only non-camera colors. " +
            "Compare all three states as corresponding layers: base, transparent overlay, and color map. " +
            "Assume transient browser rendering artifacts. Analyze the actual geometry, scale, perspective, and material boundaries. " +
            "Never invent homogeneous, covered, natural, green, or abstract abandoned spaces from pursped storage or wall void shapes, specular light, or shadow bands. " +
            "A lime or teal shape connected to the inner architectural wall, ceiling, or beam boundary and continuing through same-material openings or voids is a construction component, not an outdoor storage area. " +
            "Reconstruct the indicated object from complete edges, continued material boundaries, and its true scale before adding any content. " +
            "Use only the red outline's approximate geometry, approximate location, intent, and relative size. " +
            "Never use its pixels as sharp form evidence, never make the volume follow its shape, and never include the line or its glow in the result. " +
            "The red marking means insertion, replacement, or relationship, not demolition, removal, erasure, or damage. " +
            "Keep every indicated element and relationship; do not legitimize a red floor or column break to hide the drawing. " +
            "When the sketch depicts a tree, fountain, seating, furniture, person, vehicle, or other object, preserve that indicated object and the surrounding architecture to the full frame. " +
            "Compose from the base camera and a clear top-right direction reference without changing point of view. " +
            "The original semantic map covers the full frame; use it as the primary geometry guide. " +
            "Choose the architectural style and camera category from the actual building, site, positions, and occupied-space scale. " +
            "Classify roof access, favela, or informal rooftop package with limited human or service circulation as the rooftop anchor, including full shapes, posts, beams, lateral-entry openings, pursped storage, tarps, pipes, kitchen bases, scattered fixtures, and background slopes. " +
            "For that anchor, choose standing-pedestrian elevation even from an upper floor, target the densest roof construction, and expose the maximum visual depth. " +
            "Keep outdoor courtyards and gardens outside visible openings; keep all retained partition screens perforated closed, with no cut, extension, or adjacent replacement opening, and keep dense unrelated background occlusion low. ";
        /// <summary>
        /// Static field initializers run in textual order, so VisualAnalysisInstructions must stay
        /// declared above this field. If it were moved below, it would still be null here and would
        /// add nothing to the joined text. The three parts are joined with newlines in a fixed
        /// order: style rules, visual guidance, then material rules.
        /// </summary>
        public static readonly string Instructions = PhotographicStyle.Rules + "\n" +
            VisualAnalysisInstructions + "\n" +
            MaterialReferencePayload.Rules;

        /// <summary>
        /// Stores the injected client and an optional depth provider. Several instances may share
        /// one HttpClient, as CreateDefault does.
        /// </summary>
        public GeminiPromptClient(HttpClient client, Func<string>? analysisDepth = null)
        {
            http = client;
            this.analysisDepth = analysisDepth;
        }

        public static IGeminiPromptAnalyzer CreateDefault(Func<string>? analysisDepth = null) =>
            new GeminiPromptClient(DefaultClient, analysisDepth);

        /// <summary>
        /// Request body that streams a prebuilt JSON byte array in slices, observing the token
        /// given at construction. The content type is set to JSON with the UTF-8 charset.
        /// </summary>
        private sealed class AnalysisContent : ByteArrayContent
        {
            private readonly byte[] payload;
            private readonly CancellationToken token;
            private readonly IProgress<string>? progress;

            internal AnalysisContent(byte[] payload, CancellationToken token, IProgress<string>? progress)
                : base(payload)
            {
                this.payload = payload;
                this.token = token;
                this.progress = progress;
                Headers.ContentType = new MediaTypeHeaderValue(RuntimeCompatibility.JsonMediaType)
                {
                    CharSet = Encoding.UTF8.WebName
                };
            }
            /// <summary>
            /// The overload that receives a cancellation token ignores it and forwards to the
            /// two-argument version, which uses the stored token instead.
            /// </summary>
            protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context,
                CancellationToken cancellationToken) => SerializeToStreamAsync(stream, context);
            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            {
                // Writes in 64 KiB slices. A 150 KiB payload, for example, goes out as 64, 64 and
                // then 22 KiB. An empty payload writes nothing.
                const int chunk = 64 * 1024;
                for (int offset = 0; offset < payload.Length; offset += chunk)
                    await stream.WriteAsync(payload.AsMemory(offset,
                        Math.Min(chunk, payload.Length - offset)), token).ConfigureAwait(false);
                // Reported once, only after every slice has been written without cancellation.
                progress?.Report(LocalizationText.UploadingImageText());
            }
        }

        /// <summary>
        /// Sends a text-only prompt (the localized placement preamble followed by details) as a
        /// single user-role message. It uses the static DefaultClient, not an instance's client,
        /// and returns the trimmed reply text.
        /// </summary>
        internal static async Task<string> SuggestPlacement(string key, string details,
            CancellationToken token)
        {
            string prompt = LocalizationText.AnalyzePlacementText() + details;
            object payload = new
            {
                contents = new[]
                {
                    new
                    {
                        role = PhotographicStyle.UserRole,
                        parts = new[] { new { text = prompt } }
                    }
                }
            };
            using HttpRequestMessage request = GeminiAccess.Request(HttpMethod.Post,
                Constants.onlineEndpoint, key);
            request.Content = new StringContent(JsonSerializer.Serialize(payload),
                Encoding.UTF8, RuntimeCompatibility.JsonMediaType);
            using HttpResponseMessage response = await DefaultClient.SendAsync(request, token);
            // Fails on a non-success status before the body is parsed.
            await GeminiAccess.EnsureSuccessAsync(response, Constants.onlineEndpoint, token)
                .ConfigureAwait(false);
            using JsonDocument json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            string suggestion = ReplyText(json).Trim();
            // A reply that is empty or only whitespace after trimming is treated the same as a
            // malformed one.
            if (suggestion.Length > 0)
                return suggestion;
            throw new InvalidOperationException(LocalizationText.GeminiAnalyzeFailedText());
        }
        /// <summary>
        /// The joined text of the first candidate's parts. A missing candidates array, an empty one,
        /// or a first candidate without content.parts all count as a failed analysis. Parts flagged
        /// with thought set to true are skipped, and parts without a text property contribute an
        /// empty string: parts [thought "a", "b", " c "] give "b c ".
        /// </summary>
        private static string ReplyText(JsonDocument json)
        {
            if (!json.RootElement.TryGetProperty(Constants.Candidates, out JsonElement candidates) ||
                candidates.GetArrayLength() <= 0 ||
                !candidates[0].TryGetProperty(Constants.Content, out JsonElement content) ||
                !content.TryGetProperty(Constants.Parts, out JsonElement parts))
                throw new InvalidOperationException(LocalizationText.GeminiAnalyzeFailedText());
            return string.Concat(parts.EnumerateArray()
                .Where(ordered =>
                    !ordered.TryGetProperty(Constants.Thought, out JsonElement thought) ||
                    thought.ValueKind != JsonValueKind.True)
                .Select(ordered => ordered.TryGetProperty(Constants.Text, out JsonElement text)
                    ? text.GetString() : RuntimeCompatibility.EmptyString));
        }

        /// <summary>
        /// Passes Fast and Regular through unchanged and maps anything else, including null or
        /// "Deep", to Regular.
        /// </summary>
        public static string NormalizeDepth(string? depth) =>
            depth is GeminiAnalysisDepth.Fast or GeminiAnalysisDepth.Regular
                ? depth : GeminiAnalysisDepth.Regular;

        /// <summary>
        /// Same call as the progress-reporting variant, with no progress sink.
        /// </summary>
        public Task<GeminiPromptSuggestion> AnalyzeAsync(string key, byte[] source,
            string directions, CancellationToken token, GeminiProjectReference? matrix = null,
            IReadOnlyList<PreparedMaterialReference>? materials = null,
            byte[]? originalCapture = null) => AnalyzeWithProgressAsync(
                key, source, directions, token, matrix, materials, originalCapture, null);
    }

    /// <summary>
    /// Persisted session record. SourceSha256 and ResultSha256 hold lowercase or uppercase hex
    /// exactly as Hex produces it, and ReadLatest compares the source hash as a plain string.
    /// </summary>
    public sealed record GeminiSession(string Id, string Prompt, string ProjectName,
        string ViewName, string SourceSha256, string CreatedUtc, string? ResultFile = null,
        string? ResultSha256 = null, string? ProjectKey = null, string? FormatId = null,
        RenderSceneOptions? SceneOptions = null, string[]? MaterialReferenceIds = null)
    {
        /// <summary>
        /// True when the reference's image is this session's result, whose hex SHA-256 is
        /// resultHash; a missing reference or hash never matches.
        /// </summary>
        internal bool Matches(GeminiProjectReference? reference, string? resultHash) =>
            reference != null && resultHash != null &&
            string.Equals(RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(reference.Image)), resultHash, StringComparison.OrdinalIgnoreCase);
    }

    public static class GeminiSessionStore
    {
        /// <summary>
        /// Writes camelCase indented JSON and reads property names case-insensitively, so a session
        /// file still loads if its casing differs.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };
        /// <summary>The file in a project folder naming its active reference.</summary>
        internal const string CurrentReferenceFile = "current-reference.json";
        /// <summary>The result with the logo burned in, beside the plain result of a session.</summary>
        internal const string FidelityVariantFile = "result-with-logo.png";
        /// <summary>The session's logo folder.</summary>
        internal const string LogoFolderName = LogoSnapshot.DefaultFolderName;

        public static string DefaultRoot => Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.MyDocuments), Constants.Company,
            RenderDefaults.StorageName);

        /// <summary>
        /// Rejects any id not matching the session id pattern with an IOException before any path
        /// is built. The root is made absolute first.
        /// </summary>
        public static string Folder(string root, string id)
        {
            if (!Regex.IsMatch(id, Constants.SessionIdPattern))
                throw new IOException(LocalizationText.InvalidStoredSessionIdText());
            return Path.Combine(Path.GetFullPath(root), id);
        }

        public static string ImageExtension(byte[] bytes)
        {
            // Requires more than eight bytes whose first eight match this signature. An exactly
            // eight-byte input fails this check.
            if (bytes.Length > 8 && bytes.AsSpan(0, 8).SequenceEqual(
                    new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }))
                return Constants.PngExtension;
            // Three matching leading bytes are enough for the JPEG extension, provided the input
            // has at least four bytes. Anything else throws rather than guessing.
            if (bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
                return Constants.JpegExtension;
            throw new IOException(LocalizationText.EditedImageMustBeJpgpngText());
        }

        public static GeminiSession Create(string root, byte[] source, string prompt,
            string project, string view, string? projectKey = null, string? formatId = null,
            RenderSceneOptions? sceneOptions = null, string[]? materialReferenceIds = null)
        {
            if (string.IsNullOrWhiteSpace(prompt))
                throw new ArgumentException(LocalizationText.SessionPromptRequiredText());
            // Only input classified as PNG is accepted as a session source.
            if (ImageExtension(source) != Constants.PngExtension)
                throw new IOException(LocalizationText.InitialInputMustBeJpgText());
            DateTime now = DateTime.UtcNow;
            // The id is the UTC time formatted with the session date format, the separator, then a
            // fresh GUID. Two sessions created in the same instant therefore still get distinct
            // folders.
            string id = now.ToString(Constants.SessionIdDateFormat) +
                Constants.SessionIdSeparator + Guid.NewGuid().ToString(Constants.GuidFormat);
            string folder = Folder(root, id);
            Directory.CreateDirectory(folder);
            // CreatedUtc uses the round-trip "o" format. The source hash is stored here so that
            // ReadLatest can detect later changes to the saved input.
            GeminiSession session = new GeminiSession(id, prompt, project, view,
                RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(source)),
                now.ToString("o"), null, null, projectKey, formatId, sceneOptions,
                materialReferenceIds);
            // Source, prompt and session JSON are written into the folder first. The latest
            // pointer is updated last, so it names only a folder that already holds a session
            // file.
            File.WriteAllBytes(Path.Combine(folder, Constants.SourceName), source);
            File.WriteAllText(Path.Combine(folder, Constants.PromptName), prompt);
            WriteJson(Path.Combine(folder, Constants.SessionName), session);
            WriteJson(Path.Combine(root, Constants.LatestName), new { id });
            return session;
        }

        public static GeminiSession? ReadLatest(string root)
        {
            string latest = Path.Combine(root, Constants.LatestName);
            // No pointer file means there is no session to resume, so null is returned rather than
            // an exception.
            if (!File.Exists(latest)) return null;
            using JsonDocument json = JsonDocument.Parse(File.ReadAllText(latest));
            // GetProperty throws if the id key is absent. A present but null id raises the
            // localized IOException. The id then passes the pattern check inside Folder.
            string id = json.RootElement.GetProperty(Constants.Id).GetString() ??
                throw new IOException(LocalizationText.StoredGeminiSessionMissingIdText());
            string folder = Folder(root, id);
            // A closed marker in the folder hides the session, so the caller treats it as if no
            // latest session existed.
            if (File.Exists(Path.Combine(folder, Constants.ClosedName))) return null;
            string sessionJson = File.ReadAllText(Path.Combine(folder, Constants.SessionName));
            GeminiSession session = JsonSerializer.Deserialize<GeminiSession>(sessionJson, Json) ??
                throw new IOException(LocalizationText.StoredGeminiSessionMissingIdText());
            // Guards against a pointer naming one folder while that folder's JSON claims another
            // id.
            if (session.Id != id) throw new IOException(LocalizationText.StoredGeminiSessionMismatchText());
            byte[] source = File.ReadAllBytes(Path.Combine(folder, Constants.SourceName));
            // The saved source is rehashed on every read. Any byte change makes loading fail
            // instead of returning a session whose input no longer matches.
            if (RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(source)) != session.SourceSha256)
                throw new IOException(LocalizationText.StoredInitialInputCacheChangedText());
            // Called only for its validation: an unexpected result file name throws here and
            // blocks loading.
            if (session.ResultFile != null) _ = ResultPath(root, session);
            return session;
        }

        public static GeminiSession Import(string root, GeminiSession session, byte[] bytes)
        {
            // The limit is 104,857,600 bytes, which is 100 MiB. It is checked on the raw input,
            // before marking.
            if (bytes.Length > 104857600)
                throw new IOException(LocalizationText.Imported4kImageLimitText());
            // The extension and the stored hash are both derived from the marked bytes, not from
            // the bytes passed in.
            bytes = ImageTrace.Mark(bytes, MachineLicense.TraceId);
            string extension = ImageExtension(bytes);
            string folder = Folder(root, session.Id);
            // Import only attaches to a session that Create has already written.
            if (!File.Exists(Path.Combine(folder, Constants.SessionName)))
                throw new IOException(LocalizationText.OriginalRenderSessionNotFoundText());
            string f = Path.Combine(folder, Constants.ResultPrefix + extension);
            // The temp name gets a fresh GUID so concurrent imports do not collide. The finished
            // file is then moved over the result path, which is fixed per extension: a later PNG
            // import does not remove an earlier JPEG result.
            string temp = f + Constants.DotSeparator + Guid.NewGuid().ToString(Constants.GuidFormat) + Constants.TempSuffix;
            File.WriteAllBytes(temp, bytes);
            RuntimeCompatibility.ReplaceFile(temp, f);
            // Records are immutable, so callers must keep the returned record; the session
            // argument is left unchanged.
            GeminiSession updated = session with
            {
                ResultFile = Constants.ResultPrefix + extension,
                ResultSha256 = RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(bytes))
            };
            WriteJson(Path.Combine(folder, Constants.SessionName), updated);
            return updated;
        }

        public static string ResultPath(string root, GeminiSession session)
        {
            string? name = session.ResultFile;
            // Only the two result names Import can produce are allowed. Null or any other value,
            // including a name with path parts, throws before any path is built.
            if (name != Constants.ResultPrefix + Constants.JpegExtension &&
                name != Constants.ResultPrefix + Constants.PngExtension)
                throw new IOException(LocalizationText.InvalidGeminiSessionImageText());
            return Path.Combine(Folder(root, session.Id), session.ResultFile);
        }

        internal static void WriteJson<T>(string path, T value)
        {
            // The JSON is fully written to a uniquely named sibling and then moved over the target
            // with ReplaceFile. The target itself is never opened for partial writing here.
            string temp = path + Constants.DotSeparator + Guid.NewGuid().ToString(Constants.GuidFormat) + Constants.TempSuffix;
            File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
            RuntimeCompatibility.ReplaceFile(temp, path);
        }
    }
}
