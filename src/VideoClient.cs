/*
 * Turns a user's video request into a rendered MP4 through the Gemini API. ComposePromptAsync
 * builds a fixed English brief with Brief and asks a text model to rewrite it as the final video
 * prompt, falling back to the brief itself. GenerateAsync posts that prompt with frames from
 * FrameJpeg, polls the interaction until it leaves its running states, and returns the video from
 * inline base64 or from a downloaded file link, together with the interaction id that a later call
 * can chain onto. SuggestAsync separately asks the text model for three schema-shaped video ideas,
 * and UsdPerSecond prices a clip by resolution.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace CyteVan;

/// <summary>
/// Gemini Omni via the Interactions API: a timecoded script -&gt; an MP4.
/// </summary>
static internal class VideoClient
{
   internal const string Model = "gemini-omni-1.1-flash";

   // The API address: the models address of the setting CYTEVAN_GEMINI_URL (as GeminiAccess reads
   // it) without its last "models/" segment.
   static readonly string Api = System.Text.RegularExpressions.Regex.Replace(
      Environment.GetEnvironmentVariable("CYTEVAN_GEMINI_URL") ?? "https://generativelanguage.googleapis.com/v1beta/models/", "models/$", "");

   /// <summary>
   /// Shared by every request here. Redirects are not followed, so each request, with its key
   /// header, reaches only the address it was built for. The 20-minute timeout applies to each
   /// single request, not to the whole polling loop.
   /// </summary>
   static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
   {
      Timeout = TimeSpan.FromMinutes(20)
   };

   /// <summary>
   /// System instruction for ComposePromptAsync; its SEQUENCE and IMAGE_REF tag rules match the
   /// lines Brief writes, so the rewrite keeps Brief's timecoded segments intact.
   /// </summary>
   const string PromptRules = "You write prompts for Google's Gemini Omni video model for an architecture visualization plugin. Return ONLY the final English prompt, no title, no quotes, no explanations. Rules: the attached photos are finished architectural renders of a real project; keep the architecture EXACTLY as in them (same geometry, openings, materials, colors, landscaping and furniture) — never redesign, add floors or change materials. Photorealistic footage, stable professional camera, natural light continuity, no text, no logos, no watermarks, no captions. Describe the camera movement precisely and use timecodes like [0-3s] to pace the shot to the requested duration. If there are two photos, the first is the first frame and the second is the last frame: describe one smooth, continuous camera move between them. If the brief says SEQUENCE, the photos are numbered views along one camera path: keep every timecoded segment and every <IMAGE_REF_n> tag exactly as given, describe one single continuous shot (no cuts, no fades) that travels through the views in that order, and keep the same light and time of day throughout. Translate the user's Portuguese wishes faithfully; they have priority over the presets when they conflict.";

   /// <summary>
   /// System instruction for SuggestAsync; the motion, life and format values it lists are the same
   /// ones the response schema restricts those fields to.
   /// </summary>
   const string SuggestRules = "Você é diretor de fotografia de vídeos de arquitetura para Instagram e YouTube no Brasil. Olhe as fotos (renders finais de um projeto) e descreva em uma frase curta o que aparece (tipo de projeto, ambiente, horário, materiais marcantes). Depois sugira exatamente 3 ideias de vídeo MUITO diferentes entre si, que valorizem a arquitetura sem mudá-la, viáveis em um plano de até 10 segundos. Escreva em português do Brasil. prompt: 2 a 3 frases descrevendo movimento de câmera, luz, vida na cena e som, prontas para colar. title: até 4 palavras. why: uma frase curta dizendo para que serve. Se houver duas fotos, a primeira é o quadro inicial e a segunda o final: pelo menos uma ideia deve ligar as duas. motion: walk (passeio entre as fotos), zoom-in, zoom-out, orbit, pan, drone, day-night. life: people, cars, wind, water (só o que combina com a foto). format: 16:9 (YouTube), 9:16 (Reels), 4:5 (feed) ou 1:1. Leve em conta o pedido atual do usuário, se houver.";

   /// <summary>
   /// Any string other than the three listed, including "720p", gets the 720p rate. Example: a
   /// 10-second 1080p clip is estimated at 10 × 0.152 = 1.52 USD.
   /// </summary>
   internal static decimal UsdPerSecond(string resolution) => resolution switch
   {
      "480p" => 0.034m,
      "1080p" => 0.152m,
      "4k" => 0.304m,
      _ => 0.101m //720p
   };

   /// <summary>One generation: returns the MP4.</summary>
   internal static async Task<VideoResult> GenerateAsync(string key, IReadOnlyList<byte[]> images, string prompt, string aspect, string resolution,
      string previousInteractionId, CancellationToken token, IProgress<string>? progress = null)
   {
      string? credential = GeminiAccess.ReadKey(key);
      // Only the two video aspects are accepted here, although Brief also words 4:5 and 1:1
      // formats.
      if (aspect is not ("16:9" or "9:16"))
         throw new ArgumentException("Aspect must be 16:9 or 9:16.");
      if (resolution is not ("480p" or "720p" or "1080p" or "4k"))
         throw new ArgumentException("Resolution must be 480p, 720p, 1080p or 4k.");
      bool highQuality = resolution is "1080p" or "4k";

      var generationConfig = new Dictionary<string, object?>
      {
         ["type"] = "video",
         ["aspect_ratio"] = aspect,
         ["resolution"] = resolution
      };
      // For 1080p and 4k the service is asked for a link instead of inline data, which is why the
      // end of this method handles both a data and a uri field.
      if (highQuality) //large files come back as a download link
         generationConfig["delivery"] = "uri";
      //Follow-up editing: chain onto the previous interaction instead of re-sending the photos.
      var body = new Dictionary<string, object?>
      {
         ["model"] = Model,
         ["generation_config"] = generationConfig
      };
      // Three body shapes: a follow-up sends only the new prompt plus the earlier interaction id;
      // no images sends the prompt alone; otherwise every image is sent as base64 JPEG, in list
      // order, followed by the prompt as the last input part.
      if (previousInteractionId != null)
      {
         body["previous_interaction_id"] = previousInteractionId;
         body["input"] = prompt;
      }
      else if (images.Count == 0)
         body["input"] = prompt;
      else
      {
         var input = new List<object?>();
         input.AddRange(from image in images
                        select new { type = "image", data = Convert.ToBase64String(image), mime_type = "image/jpeg" });
         input.Add(new { type = "text", text = prompt });
         body["input"] = input;
      }

      progress?.Report("Sending to Gemini Omni…");
      using var request = new HttpRequestMessage(HttpMethod.Post, Api + "interactions");
      request.Headers.Add("X-goog-api-key", credential!);
      request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
      using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false);
      await GeminiAccess.EnsureSuccessAsync(response, Model, token).ConfigureAwait(false);
      string raw = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
      using var doc = JsonDocument.Parse(raw);
      var root = doc.RootElement;
      // A missing or non-string id disables polling below, so the first response must already hold
      // the finished video.
      string? id = root.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String ? idEl.GetString() : null;

      // Clone gives an element that does not depend on doc; later iterations replace it with the
      // cloned results of GetJsonAsync.
      JsonElement interaction = root.Clone();
      int wait = 0;
      // A null status also ends the loop, and the result is then judged by the checks below.
      while (Status(interaction) is "in_progress" or "requires_action" or "queued" && id != null)
      {
         // The check runs before each 5-second wait, so the timeout fires after about 241 polls,
         // roughly 20 minutes, on top of the time the first request took.
         if (wait++ > 240) //20 min
            throw new TimeoutException("Video generation timed out (20 min). Try again or use a shorter video.");
         progress?.Report("Rendering video…");
         await Task.Delay(TimeSpan.FromSeconds(5), token).ConfigureAwait(false);
         interaction = await GetJsonAsync(credential!, Api + "interactions/" + Uri.EscapeDataString(id), token).ConfigureAwait(false);
      }
      string? status = Status(interaction);
      // Any status other than these three, or none at all, falls through to the video search,
      // which throws if nothing was produced.
      if (status is "failed" or "cancelled" or "incomplete")
         throw new InvalidOperationException("Video generation " + status + ": " + ErrorText(interaction));
      JsonElement? video = FindVideo(interaction);
      if (video == null)
         throw new InvalidOperationException("The video finished but Gemini returned no video: " + ErrorText(interaction));

      // Inline base64 is preferred when present; otherwise the uri is downloaded. The id is
      // returned so a later edit can pass it as previousInteractionId.
      if (video.Value.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.String)
         return new VideoResult(Convert.FromBase64String(data.GetString()!), id);
      if (video.Value.TryGetProperty("uri", out var uriEl) && uriEl.ValueKind == JsonValueKind.String)
         return new VideoResult(await DownloadAsync(credential!, uriEl.GetString()!, token, progress).ConfigureAwait(false), id);
      throw new InvalidOperationException("Gemini returned a video without data or a download link.");
   }

   /// <summary>
   /// Returns null when status is missing or not a string.
   /// </summary>
   static string? Status(JsonElement interaction) =>
      interaction.TryGetProperty("status", out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

   /// <summary>
   /// Yields an empty string when there is no error object or message, so the exception texts above
   /// may end with a bare colon.
   /// </summary>
   static string ErrorText(JsonElement interaction) =>
      interaction.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object
         && error.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
         ? m.GetString() ?? string.Empty : string.Empty;

   static JsonElement? FindVideo(JsonElement interaction)
   {
      if (!interaction.TryGetProperty("outputs", out var outputs) || outputs.ValueKind != JsonValueKind.Array)
         return null;
      //The last video found in the content of any non-thought output wins.
      JsonElement? result = null;
      // An output without a type counts as non-thought; outputs of type thought are skipped even
      // when they contain video items.
      foreach (var output in outputs.EnumerateArray())
      {
         if (!output.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
            continue;
         if (!output.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String || type.GetString() != "thought")
         {
            // Each matching item overwrites the previous one, and the clone lets the result
            // outlive the caller's document.
            foreach (var item in content.EnumerateArray())
               if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("type", out var t) && t.GetString() == "video")
                  result = item.Clone();
         }
      }
      return result;
   }

   /// <summary>
   /// Sends an authenticated GET and returns the parsed body; the clone is required because doc is
   /// disposed when the method returns.
   /// </summary>
   static async Task<JsonElement> GetJsonAsync(string credential, string url, CancellationToken token)
   {
      using var request = new HttpRequestMessage(HttpMethod.Get, url);
      request.Headers.Add("X-goog-api-key", credential);
      using var response = await Client.SendAsync(request, token).ConfigureAwait(false);
      await GeminiAccess.EnsureSuccessAsync(response, Model, token).ConfigureAwait(false);
      using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
      return doc.RootElement.Clone();
   }

   static async Task<byte[]> DownloadAsync(string credential, string uri, CancellationToken token, IProgress<string>? progress)
   {
      //Large files are not always ready the moment generation finishes: wait until the file is ACTIVE.
      if (!Uri.TryCreate(uri, UriKind.Absolute, out var address) || address.Scheme != "https" || address.Host != "generativelanguage.googleapis.com")
         throw new InvalidOperationException("Unexpected download address.");
      // Extracts the file name from the link path so its processing state can be checked. Example:
      // a path ending in "/files/abc123:download" yields "abc123"; a link without "/files/" skips
      // the wait and is downloaded directly.
      string path = address.AbsolutePath;
      int marker = path.IndexOf("/files/", StringComparison.Ordinal);
      if (marker >= 0)
      {
         string name = path[(marker + 7)..]; //after "/files/"
         int colon = name.IndexOf(':');
         if (colon > 0)
            name = name[..colon];
         for (int wait = 0; wait < 240; wait++)
         {
            var file = await GetJsonAsync(credential, Api + "files/" + Uri.EscapeDataString(name), token).ConfigureAwait(false);
            // A response without a state string counts as ACTIVE, so it ends the wait instead of
            // looping.
            string state = file.TryGetProperty("state", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString()! : "ACTIVE";
            if (state == "ACTIVE")
               break;
            if (state == "FAILED")
               throw new InvalidOperationException("The generated file failed to process.");
            progress?.Report("Waiting for the video file…");
            await Task.Delay(TimeSpan.FromSeconds(5), token).ConfigureAwait(false);
         }
      }

      progress?.Report("Downloading video…");
      // The download goes to the validated address itself, not to the files endpoint used for
      // polling.
      using var request = new HttpRequestMessage(HttpMethod.Get, address);
      request.Headers.Add("X-goog-api-key", credential);
      using var response = await Client.SendAsync(request, token).ConfigureAwait(false);
      await GeminiAccess.EnsureSuccessAsync(response, Model, token).ConfigureAwait(false);
      return await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
   }

   /// <summary>Photo -&gt; 1920px max JPEG q92.</summary>
   internal static byte[] FrameJpeg(byte[] image)
   {
      // The probe reads the pixel size with DelayCreation so the full image need not be decoded
      // just to decide the scaling.
      var probe = BitmapFrame.Create(new MemoryStream(image), BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
      bool wide = probe.PixelWidth >= probe.PixelHeight;
      int longEdge = Math.Max(probe.PixelWidth, probe.PixelHeight);
      var decoded = new BitmapImage();
      decoded.BeginInit();
      // OnLoad reads the whole stream during EndInit, and Freeze lets the bitmap be used from
      // other threads.
      decoded.CacheOption = BitmapCacheOption.OnLoad;
      decoded.StreamSource = new MemoryStream(image);
      // Setting only one decode dimension makes WPF keep the aspect ratio. Example: 3840×2160
      // decodes to 1920×1080 and 1500×3000 to 960×1920; an image already within 1920 keeps its
      // size but is still re-encoded as JPEG.
      if (longEdge > 1920)
      {
         if (wide)
            decoded.DecodePixelWidth = 1920;
         else
            decoded.DecodePixelHeight = 1920;
      }
      decoded.EndInit();
      decoded.Freeze();
      var encoder = new JpegBitmapEncoder { QualityLevel = 92 };
      encoder.Frames.Add(BitmapFrame.Create(decoded));
      using var stream = new MemoryStream();
      encoder.Save(stream);
      return stream.ToArray();
   }

   /// <summary>The assessment model turns the brief into the English Omni prompt.</summary>
   internal static async Task<string> ComposePromptAsync(string key, VideoRequest request, int images, CancellationToken token)
   {
      string brief = Brief(request, images);
      try
      {
         // Uses a shared request helper and the assessment model, not the video model; the low
         // temperature keeps the rewrite close to the brief.
         using var message = GeminiAccess.Request(HttpMethod.Post, GeminiAccess.Images, key);
         var body = new
         {
            systemInstruction = new { parts = new[] { new { text = PromptRules } } },
            contents = new[]
            {
                  new { role = "user", parts = new[] { new { text = brief } } }
            },
            generationConfig = new { temperature = 0.4 }
         };
         message.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
         using var response = await Client.SendAsync(message, token).ConfigureAwait(false);
         await GeminiAccess.EnsureSuccessAsync(response, GeminiAccess.Images, token).ConfigureAwait(false);
         using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
         var root = doc.RootElement;
         if (root.TryGetProperty("candidates", out var candidates) && candidates.GetArrayLength() > 0
            && candidates[0].TryGetProperty("content", out var content) && content.TryGetProperty("parts", out var parts))
         {
            // Joins only non-thought text parts; parts without text add nothing to the
            // concatenation.
            string text = string.Concat(from part in parts.EnumerateArray()
                                        where !part.TryGetProperty("thought", out var thought) || thought.ValueKind != JsonValueKind.True
                                        select part.TryGetProperty("text", out var t) ? t.GetString() : null).Trim();
            // Answers of 20 characters or fewer are treated as unusable and the brief is used
            // instead; longer ones are cut to 4000 characters.
            if (text.Length > 20)
               return text.Length > 4000 ? text[..4000] : text;
         }
      }
      catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or JsonException)
      {
         //Falls back to the deterministic brief below.
      }
      // Reached on a short or empty answer and on the caught HTTP, state and JSON errors.
      // Cancellation is not in that filter, so it still propagates to the caller.
      return brief;
   }

   /// <summary>
   /// Three video ideas for what the supplied photos show, returned as JSON that follows the schema below.
   /// </summary>
   internal static async Task<JsonElement> SuggestAsync(string key, IReadOnlyList<byte[]> images, string? current, CancellationToken token)
   {
      // Images come first and one text part last, mirroring the order GenerateAsync uses.
      var content = new List<object>();
      foreach (var image in images)
         content.Add(new { inlineData = new { mimeType = "image/jpeg", data = Convert.ToBase64String(image) } });
      // The lead sentence depends on the image count: more than two means separate views, exactly
      // two means first and last frame, and one or none adds no sentence.
      content.Add(new
      {
         text = (images.Count > 2 ? "The photos are different views of one project (some may be plans or annotated sketches; ignore any labels drawn in red)."
            : images.Count > 1 ? "These two photos are the first and last frame of one camera move."
            : "") + (string.IsNullOrWhiteSpace(current) ? "\nThe user has not asked for anything yet." : "\nCurrent request: " + current!.Trim())
      });
      // The @ prefix is only C# syntax; the serializer writes the property as enum, which
      // constrains those fields to the listed values.
      var schema = new
      {
         type = "object",
         properties = new
         {
            analysis = new { type = "string" },
            suggestions = new
            {
               type = "array",
               items = new
               {
                  type = "object",
                  properties = new
                  {
                     title = new { type = "string" },
                     prompt = new { type = "string" },
                     why = new { type = "string" },
                     motion = new { type = "string", @enum = new[] { "walk", "zoom-in", "zoom-out", "orbit", "pan", "drone", "day-night" } },
                     life = new { type = "array", items = new { type = "string", @enum = new[] { "people", "cars", "wind", "water" } } },
                     format = new { type = "string", @enum = new[] { "16:9", "9:16", "4:5", "1:1" } }
                  },
                  required = new[] { "title", "prompt", "why", "motion", "life", "format" }
               }
            }
         },
         required = new[] { "analysis", "suggestions" }
      };
      using var message = GeminiAccess.Request(HttpMethod.Post, GeminiAccess.Images, key);
      // A JSON response type with the schema makes the text parts a JSON document, and temperature
      // 1.0 favours varied ideas.
      var body = new
      {
         systemInstruction = new { parts = new[] { new { text = SuggestRules } } },
         contents = new[]
         {
               new { role = "user", parts = content.ToArray() }
         },
         generationConfig = new { responseMimeType = "application/json", responseSchema = schema, temperature = 1.0 }
      };
      message.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
      using var response = await Client.SendAsync(message, token).ConfigureAwait(false);
      await GeminiAccess.EnsureSuccessAsync(response, GeminiAccess.Images, token).ConfigureAwait(false);
      using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
      if (!doc.RootElement.TryGetProperty("candidates", out var candidates) || candidates.GetArrayLength() == 0
         || !candidates[0].TryGetProperty("content", out var answer) || !answer.TryGetProperty("parts", out var parts))
         throw new InvalidOperationException("Gemini returned no video ideas.");
      // No fallback here: a malformed answer throws a JsonException to the caller. The root is
      // cloned because result is disposed on return.
      using var result = JsonDocument.Parse(string.Concat(from part in parts.EnumerateArray()
                                                          where !part.TryGetProperty("thought", out var thought) || thought.ValueKind != JsonValueKind.True
                                                          select part.TryGetProperty("text", out var t) ? t.GetString() : null));
      return result.RootElement.Clone();
   }

   static string Brief(VideoRequest r, int images)
   {
      var sb = new StringBuilder();
      // The numbered sequence is used only when there are at least two steps and at least two
      // images; the view count is the smaller of the two.
      if (r.Steps.Length >= 2 && images >= 2)
      {
         int count = Math.Min(images, r.Steps.Length);
         sb.AppendLine("SEQUENCE: " + count + " numbered views along one camera path, one single continuous camera shot that travels through them in order (keep the same light and time of day; no cuts or transitions of any kind).");
         for (int i = 0; i < count; i++)
         {
            // Each view gets an equal share of the length, rounded to whole seconds. Example: 10
            // seconds over 3 views gives [0-3s], [3-7s] and [7-10s], and the tags count from
            // IMAGE_REF_0.
            int from = (int)Math.Round(r.Seconds * (double)i / count);
            int to = (int)Math.Round(r.Seconds * (double)(i + 1) / count);
            // A step without a note gets a default line by position: entering for the first,
            // holding for the last, continuing in between.
            string note = r.Steps[i].Note?.Trim();
            sb.Append('[').Append(from).Append('-').Append(to).Append("s] <IMAGE_REF_").Append(i).Append('>')
               .AppendLine(string.IsNullOrEmpty(note) ? (i == 0 ? " Entering this view." : i == count - 1 ? " Arriving at this view: linger a little and hold." : " Continuing to this view.") : " The visit stops here: " + note);
         }
      }
      else
      {
         // Without a sequence, the image count only chooses the framing sentence; two or more
         // images are described as first and last frame.
         sb.AppendLine(images switch
         {
            0 => "Use the prompt text as the scene brief (no reference photos).",
            1 => "The attached photo is the first frame of one continuous camera move.",
            _ => "The attached photos are the first frame and the last frame of one continuous camera move."
         });
      }
      // Unknown or empty motion falls back to a dolly, between the two photos when there is more
      // than one image.
      sb.Append("Camera: ").AppendLine(r.Motion switch
      {
         "zoom-in" => "slow, steady physical dolly-in toward the building (no optical zoom)",
         "zoom-out" => "slow, steady physical dolly pulling away from the building, revealing its context",
         "orbit" => "slow orbit around the building, keeping it framed",
         "pan" => "left-to-right pan across the facade",
         "drone" => "slow ascending drone shot that starts at eye level and climbs gradually",
         "day-night" => "smooth transition from full daylight to a warm dusk while the camera drifts in",
         _ => images > 1 ? "dolly along the path between the two photos, keeping both framed" : "slow dolly-in, parallax clearly visible"
      });
      // Unknown life values are dropped, so a list holding only unknown values still writes the
      // heading with nothing after it.
      if (r.Life.Length != 0)
         sb.AppendLine("Living scene: " + string.Join(", ", r.Life.Select(l => l switch
         {
            "people" => "two people walk through frame, natural pace",
            "cars" => "a car drives slowly past in the street",
            "wind" => "soft natural wind in trees and flags",
            "water" => "water reflections and subtle ripples",
            _ => string.Empty
         }).Where(s => s.Length > 0)));
      sb.Append("Length: about ").Append(r.Seconds).AppendLine(" seconds total (pace the timecoded segments to fill it).");
      sb.Append("Sound: ").AppendLine(r.Sound switch
      {
         "soft" => "low ambience: distant street and birds, quiet and natural",
         "music" => "calm instrumental background music, no vocals",
         _ => "silent, no soundtrack"
      });
      // Format only changes the wording of this line; the aspect actually sent for rendering is
      // GenerateAsync's separate aspect argument.
      sb.Append("Aspect: ").AppendLine(r.Format switch
      {
         "9:16" => "an Instagram Reel, a vertical short video (9:16)",
         "4:5" => "an Instagram feed post (4:5)",
         "1:1" => "a square Instagram feed post (1:1)",
         _ => "a widescreen YouTube video (16:9)"
      });
      // The user's own wishes are appended last, and PromptRules tells the rewrite to favour them
      // over the presets above.
      if (!string.IsNullOrWhiteSpace(r.Prompt))
         sb.Append("Also follow these wishes: ").AppendLine(r.Prompt.Trim());
      return sb.ToString();
   }
}
