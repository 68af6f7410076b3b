using CyteVan;
using CyteVan.StandIns;
using Xunit;

namespace CyteVan.Tests;

// GeminiAccess reads CYTEVAN_GEMINI_URL once, so every Gemini test shares one stand-in server.
static class Gemini
{
    internal static readonly GeminiServer Server = Start();

    static GeminiServer Start()
    {
        var server = new GeminiServer();
        Environment.SetEnvironmentVariable("CYTEVAN_GEMINI_URL", server.BaseUrl + "v1beta/models/");
        return server;
    }

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Point() => _ = Server;

    internal static string LastBody(string model) => Server.Requests.Last(r => r.Path == model + ":generateContent").Body;
}

[Collection("Process settings")]
public sealed class GeminiTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "cytevan-tests-" + Guid.NewGuid().ToString("N"));
    static readonly byte[] Png = [137, 80, 78, 71, 13, 10, 26, 10, 1, 2, 3, 4, 5, 6, 7, 8, 9];

    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    [Fact]
    public async Task PromptAnalysis_SendsDirectionsAndCapture_AndReadsTheSuggestion()
    {
        _ = Gemini.Server;
        var reports = new List<string>();
        var suggestion = await ((GeminiPromptClient)GeminiPromptClient.CreateDefault(() => GeminiAnalysisDepth.Fast))
            .AnalyzeWithProgressAsync("key-1", Png, "Warm evening light", CancellationToken.None, null, null, null,
                new SyncProgress(reports.Add));
        Assert.StartsWith("prompt: ", suggestion.Prompt);
        Assert.Contains("Warm evening light", suggestion.Prompt);
        Assert.Contains("analysis: ", suggestion.Analysis);
        Assert.Contains("promptTokenCount", suggestion.UsageJson);
        Assert.Equal([LocalizationText.UploadingImageText()], reports);
        string body = Gemini.LastBody(GeminiPromptClient.AnalysisModel);
        Assert.Contains(Convert.ToBase64String(Png), body);
        Assert.Contains("\"thinkingLevel\":\"low\"", body);
        await Assert.ThrowsAsync<ArgumentException>(() => GeminiPromptClient.CreateDefault().AnalyzeAsync(" ", Png, "x", CancellationToken.None));
    }

    [Fact]
    public async Task AdjustmentChat_TurnReturnsACheckedReply()
    {
        _ = Gemini.Server;
        var reply = await GeminiAdjustmentChat.Ask("key-1", Png, "", "Make the floor darker", "{}", [new ChatPhoto(1, Png)], CancellationToken.None);
        Assert.Contains("Make the floor darker", reply.Message);
        Assert.Equal([1], reply.References);
        // A reply naming a photo the user never gave is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            GeminiAdjustmentChat.Ask("key-1", Png, "", "Again", "{}", [], CancellationToken.None));
    }

    // Video: the photos and the prompt go to the interactions route, and the finished clip comes back with its interaction id.
    [Fact]
    public async Task Video_RequestSendsPhotosAndPrompt_AndReturnsTheClip()
    {
        byte[] photo = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3];
        var result = await VideoClient.GenerateAsync("key-1", [photo], "Orbit", "16:9", "720p", null, CancellationToken.None);
        Assert.Equal([.. photo, .. "Orbit"u8.ToArray()], result.Video);
        Assert.Matches("^[0-9a-f]{32}$", result.InteractionId);
        await Assert.ThrowsAsync<ArgumentException>(() => VideoClient.GenerateAsync("key-1", [photo], "Orbit", "4:5", "720p", null, CancellationToken.None));
        // The studio keeps the clip under a fresh id, and only such ids are read back.
        string folder = Path.Combine(root, "videos");
        var meta = VideoStore.Save(folder, result.Video, new VideoMeta { Prompt = "Orbit", InteractionId = result.InteractionId });
        Assert.Equal(result.Video, File.ReadAllBytes(Path.Combine(folder, meta.Id + ".mp4")));
        Assert.Equal(result.InteractionId, VideoStore.Read(folder, meta.Id).InteractionId);
        Assert.Null(VideoStore.Read(folder, "../" + meta.Id));
    }

    // Post editor: a board request asks for the schema's designs and the reply is read back as JSON.
    [Fact]
    public async Task PostBoard_AsksForDesignsAndReadsTheReply()
    {
        var reply = await PostAi.AskAsync("key-1", new PostAiRequest("board", "Lançamento", "", "", "Casa", "Sala", 3, []), CancellationToken.None);
        Assert.Equal("single", reply.GetProperty("format").GetString());
        Assert.Contains("Lançamento", reply.GetProperty("caption").GetString());
        Assert.Contains("swipe post of 3 slides", Gemini.LastBody(GeminiAccess.TextModel));
    }

    // Settings, model check: the key is checked before anything is sent, the model is looked up by name, and failures read the error body of the endpoint that answered.
    [Fact]
    public async Task ModelCheck_KeyRulesLookupAndErrorMessages()
    {
        Assert.Contains("is reachable", await GeminiAccess.CheckModelAsync(ModelCatalog.Pro, "  key-1  ", CancellationToken.None));
        Assert.Throws<ArgumentException>(() => GeminiAccess.ReadKey(Guid.NewGuid().ToString()));
        Assert.Throws<ArgumentException>(() => GeminiAccess.ReadKey("ab\"c"));

        static HttpResponseMessage Reply(int status, string body, string path) => new((System.Net.HttpStatusCode)status)
        {
            Content = new StringContent(body),
            RequestMessage = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1/v1beta/models/" + path),
        };
        var limited = await Assert.ThrowsAsync<InvalidOperationException>(() => GeminiAccess.EnsureSuccessAsync(
            Reply(429, """{"error":{"message":"[429 Too Many Requests] quota"}}""", "m:generateContent"), "m", CancellationToken.None));
        Assert.Equal("Gemini HTTP 429: " + ProviderProtection.Text, limited.Message);
        Assert.False(GoogleStatus.Last["m"].Healthy);
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => GeminiAccess.EnsureSuccessAsync(
            Reply(404, "not json", "m"), "m", CancellationToken.None));
        Assert.Equal("Gemini HTTP 404: Model 'm' was not found. Check the exact Gemini model name.", missing.Message);
        Assert.True(GoogleStatus.Last["m"].Healthy);
        var textModel = await Assert.ThrowsAsync<InvalidOperationException>(() => GeminiAccess.EnsureSuccessAsync(
            Reply(400, """{"error":{"message":"Generation of images (modality: IMAGE) is not supported for model 't'"}}""", "t:generateContent"), "t", CancellationToken.None));
        Assert.StartsWith("Gemini HTTP 400: 't' is a text model and cannot create images.", textModel.Message);
    }

    // Status pills: each pill finds its models' last answers under its label or hint, as the window looks them up; a 429 or 503 makes a pill unavailable, any other failure an outage.
    [Fact]
    public async Task GoogleStatus_PillsFindTheirModelsAnswers()
    {
        GoogleStatus.Report(ModelCatalog.Pro, true, 200);
        GoogleStatus.Report(ModelCatalog.Nano, false, 503);
        GoogleStatus.Report(GeminiPromptClient.AnalysisModel, false, 500);
        var snapshot = await GoogleStatus.FetchAsync();
        GoogleStatus.StatusGroup Pill(string label, string hint) => snapshot.Group(m => m == label || m == hint);
        Assert.True(GoogleStatus.Healthy(Pill(JalneliaAmbienteBrWindow.GooglePro, JalneliaAmbienteBrWindow.GoogleProHint)));
        var busy = Pill(JalneliaAmbienteBrWindow.GoogleNano3, JalneliaAmbienteBrWindow.GoogleNano3Hint);
        Assert.Equal("unavailable", busy.status);
        Assert.True(GoogleStatus.Operational(busy) && !GoogleStatus.Alarmed(busy));
        Assert.True(GoogleStatus.Alarmed(Pill(JalneliaAmbienteBrWindow.GoogleAnalise, JalneliaAmbienteBrWindow.GoogleAnaliseHint)));
        Assert.Equal("unknown", Pill(JalneliaAmbienteBrWindow.GoogleNano2, JalneliaAmbienteBrWindow.GoogleNano2Hint).status);
    }

    [Fact]
    public void SessionStore_CreateImportAndReadLatest_GuardTheirFiles()
    {
        var session = GeminiSessionStore.Create(root, Png, "Render it", "Casa", "3D");
        Assert.Equal(session, GeminiSessionStore.ReadLatest(root));
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 0, 16, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 0xFF, 0xD9];
        var updated = GeminiSessionStore.Import(root, session, jpeg);
        Assert.Equal("result.jpeg", updated.ResultFile);
        Assert.True(File.Exists(GeminiSessionStore.ResultPath(root, updated)));
        Assert.Equal(updated, GeminiSessionStore.ReadLatest(root));
        // Only a PNG starts a session; a blank prompt or a bad id is refused.
        Assert.Throws<IOException>(() => GeminiSessionStore.Create(root, jpeg, "p", "Casa", "3D"));
        Assert.Throws<ArgumentException>(() => GeminiSessionStore.Create(root, Png, " ", "Casa", "3D"));
        Assert.Throws<IOException>(() => GeminiSessionStore.Folder(root, "../x"));
        // A changed source fails the read, and a closed session is no longer the latest.
        string folder = GeminiSessionStore.Folder(root, session.Id);
        File.WriteAllBytes(Path.Combine(folder, "source.png"), [.. Png, 0]);
        Assert.Throws<IOException>(() => GeminiSessionStore.ReadLatest(root));
        File.WriteAllText(Path.Combine(folder, "closed"), "");
        Assert.Null(GeminiSessionStore.ReadLatest(root));
    }

    // Video studio, suggest: the start and end frames and the user's request go to Gemini, and the ideas come back as the schema's JSON.
    [Fact]
    public async Task VideoSuggest_SendsBothFramesAndTheRequest_AndReadsTheIdeas()
    {
        byte[] start = [0xFF, 0xD8, 0xFF, 0xE0, 7, 7], end = [0xFF, 0xD8, 0xFF, 0xE0, 9, 9];
        var ideas = await VideoClient.SuggestAsync("key-1", [start, end], " Slow orbit ", CancellationToken.None);
        string analysis = ideas.GetProperty("analysis").GetString();
        Assert.Contains("first and last frame", analysis);
        Assert.Contains("Current request: Slow orbit", analysis);
        Assert.Equal("walk", ideas.GetProperty("suggestions")[0].GetProperty("motion").GetString());
        string body = Gemini.LastBody(GeminiAccess.Images);
        Assert.InRange(body.IndexOf(Convert.ToBase64String(start)), 0, body.IndexOf(Convert.ToBase64String(end)));
    }

    sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}
