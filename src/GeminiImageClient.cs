/*
 * Builds Gemini image requests for several workflows (scene renders, detail and masked edits,
 * floor-plan renders and edits, canvas expansion, close-ups and material textures) and returns the
 * first image found in the reply. Most entry points check the key, the image formats and the
 * model/size pair, then assemble an ordered list of text parts and base64 inline-image parts and
 * pass it to SendAsync. SendAsync adds the system instruction and image configuration, and
 * PostAsync sends the request and parses the reply; EditMaskedAsync goes to PostAsync directly.
 * RenderAsync also shrinks oversized captures and recompresses references in stages so the
 * combined inline bytes stay under fixed budgets. It attaches a JSON audit that lists each image
 * sent with its role, byte count and SHA-256. BaseOutputUsd is the price table and also serves as
 * the check for valid model/size pairs, since an unknown pair throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace CyteVan;

/// <summary>Client for Gemini image generation and editing.</summary>
public sealed class GeminiImageClient : IGeminiRenderer
{
    /// <summary>
    /// Client used by PostAsync for this instance. Static entry points create a new instance over
    /// DefaultClient, so they all share that one handler.
    /// </summary>
    private HttpClient http;
    /// <summary>
    /// With automatic redirects off, a redirect response is returned to the caller as-is instead of
    /// being followed. With an infinite timeout, a request ends only when the server answers or the
    /// caller's cancellation token fires.
    /// </summary>
    private static readonly HttpClient DefaultClient = new(new HttpClientHandler { AllowAutoRedirect = false })
    { Timeout = Timeout.InfiniteTimeSpan };
    public GeminiImageClient(HttpClient client) => http = client;
    public static IGeminiRenderer CreateDefault() => new GeminiImageClient(DefaultClient);

    /// <summary>
    /// Byte threshold for capture plus matrix plus original capture; material images are not
    /// counted here. Above it, RenderAsync reduces the capture and the original capture before
    /// fitting the other references.
    /// </summary>
    private const int ReferenceBudget = 69206016;

    /// <summary>Longest capture side kept when an oversized capture is reduced.</summary>
    internal const int MinimumCaptureSide = 3072;

    /// <summary>
    /// Hard ceiling checked after reduction and fitting; a request over it throws instead of being
    /// sent. The error message shows MaxInlineBytes / 1048576 with integer division, which gives
    /// 70.
    /// </summary>
    internal const int MaxInlineBytes = 73400320;

    /// <summary>Output cost in USD per generated image.</summary>
    public static decimal BaseOutputUsd(string model, string size) => (model, size) switch
    {
        (ModelCatalog.Fast, RenderFormats.Standard) => 0.0336m,
        (ModelCatalog.Fast, RenderFormats.Premium) => 0.0504m,
        (ModelCatalog.Fast, RenderFormats.Ultra) => 0.113m,
        (ModelCatalog.FastPreview, RenderFormats.Standard) => 0.0336m,
        (ModelCatalog.FastPreview, RenderFormats.Premium) => 0.0504m,
        (ModelCatalog.FastPreview, RenderFormats.Ultra) => 0.113m,
        (ModelCatalog.Pro, RenderFormats.Standard) => 0.067m,
        (ModelCatalog.Pro, RenderFormats.Premium) => 0.101m,
        (ModelCatalog.Pro, RenderFormats.Ultra) => 0.151m,
        (ModelCatalog.Nano, RenderFormats.Standard or RenderFormats.Premium) => 0.134m,
        (ModelCatalog.Nano, RenderFormats.Ultra) => 0.24m,
        _ => throw new ArgumentException("Modelo desconhecido.")
    };

    public async Task<GeminiImageResult> RenderAsync(string key, string model, string size,
        string prompt, byte[] source, CancellationToken cancellationToken,
        GeminiProjectReference? matrix = null,
        string? aspectRatio = null,
        IReadOnlyList<PreparedMaterialReference>? materials = null,
        byte[]? originalCapture = null)
    {
        // Only whitespace is rejected as empty; any other text is accepted as the key.
        if (string.IsNullOrWhiteSpace(key)) { throw new ArgumentException("Chave de API vazia."); }
        // Keys containing a carriage return or line feed are rejected before any image work
        // starts.
        if (key.Contains('\r') || key.Contains('\n')) { throw new ArgumentException("Chave de API com caractere inválido."); }
        if (string.IsNullOrWhiteSpace(prompt)) { throw new ArgumentException("Instrução vazia."); }

        // Only the two captures are reduced at this point; the matrix is left for FitReferences.
        // ReduceCapture keeps images whose longest side is at most MinimumCaptureSide unchanged,
        // so the sum can still exceed the budget afterwards.
        if (source.Length + (matrix?.Image.Length ?? 0) + (originalCapture?.Length ?? 0) > ReferenceBudget)
        {
            source = ReduceCapture(source);
            if (originalCapture != null) { originalCapture = ReduceCapture(originalCapture); }
        }
        (matrix, materials) = FitReferences(source.Length + (originalCapture?.Length ?? 0), matrix, materials);
        // Recomputed after fitting, because FitReferences may have replaced the matrix bytes.
        // Material bytes are handled by Validate rather than included in this sum.
        var estimatedInlineBytes = source.Length + (matrix?.Image.Length ?? 0) + (originalCapture?.Length ?? 0);
        MaterialReferencePayload.Validate(materials, estimatedInlineBytes);

        RenderFormats.ValidateAspect(aspectRatio);
        _ = BaseOutputUsd(model, size); // throws for an unknown model/size combination
        // Checked against the reduced and fitted sizes, so a request is refused only after every
        // shrinking step has been tried.
        if (estimatedInlineBytes > MaxInlineBytes)
        {
            throw new ArgumentException($"Arquivos referência demais (limite ≈{MaxInlineBytes / 1048576} MB em Base64). Remova algum e tente de novo.");
        }
        // The capture is sent with a fixed image/png MIME type. ReduceCapture always writes PNG,
        // so a reduced capture still passes this check.
        if (GeminiSessionStore.ImageExtension(source) != ".png")
        {
            throw new ArgumentException("A captura da cena deve ser PNG.");
        }

        // A swatch board changes the opening text, adds a board label part and extends the final
        // instruction.
        var swatches = matrix?.IsSwatchBoard == true;
        // The same text opens the request and is repeated at the end of the final instruction when
        // a swatch board is used.
        const string ExactBoard = FabricReferenceJudge.ExactReferenceInstruction + " As imagens seguintes são " +
            "referências fiéis de materiais reais: não produza outra textura, padrão, cor, tom, trama ou acabamento. " +
            "Coloque cada uma nas superfícies às quais corresponde. Geometria, proporções, divisões e ângulo vêm da " +
            "última imagem e são intocáveis. ";
        var cameraOnly = matrix?.CameraOnly == true;
        // Three cases. A camera-only matrix uses the exact camera style followed by the prompt and
        // ignores the matrix notes. With no matrix, the prompt is sent alone. Any other matrix
        // uses the board or reference rules, a description of the first image, the matrix notes
        // filtered by both WithoutInstructions calls, and then the prompt.
        var requestText = cameraOnly
            ? ProjectRenderWorkflow.ExactCameraStyle + " " + prompt
            : matrix is null
                ? prompt
                : (swatches
                    ? ExactBoard
                    : GeminiProjectStore.ReferenceRules)
                  + " Primeira imagem: geometria, proporções, volumes, ângulo de câmera e previsões de frame da cena atual — "
                  + "nunca é fonte de material." + RenderFormats.WithoutInstructions(RenderSceneOptions.WithoutInstructions(matrix.Notes))
                  + " Ao ajustar a referência à perspectiva da cena, mantenha os materiais dela reconhecíveis. " + prompt;
        // Becomes the system instruction in SendAsync, separate from the user parts. Camera-only
        // requests add the approved-angle and geometry instructions.
        var styleText = cameraOnly
            ? PhotographicStyle.Rules + "\n" + ProjectRenderWorkflow.ApprovedAngleInstructions + " " +
              ProjectRenderWorkflow.CameraOnlyGeometryInstruction
            : PhotographicStyle.Rules;
        var hasMaterialReferences = materials is { Count: > 0 };
        if (hasMaterialReferences)
        {
            styleText += "\n" + MaterialReferencePayload.PhotographicScope;
        }
        // The part order matters: request text, capture label, capture, then the optional board
        // label, matrix, original capture and materials. The audit below assigns roles by image
        // position in this order.
        var parts = new List<object>
        {
            new { text = HostApp.Text(PhotographicStyle.AsProse(requestText)) },
            new { text = HostApp.Text("Imagem principal da cena Revit. Preserve exatamente sua geometria, perspectiva, cômodos, paredes, abertura do telhado e dimensões aparentes de portas e janelas:") },
            new { inline_data = new { mime_type = "image/png", data = Convert.ToBase64String(source) } }
        };
        if (swatches)
        {
            parts.Add(new { text = "Matriz de referências" });
        }
        if (matrix is not null)
        {
            // Any matrix image not recognised as JPEG is labelled PNG.
            parts.Add(new { inline_data = new { mime_type = GeminiSessionStore.ImageExtension(matrix.Image) == ".jpeg" ? "image/jpeg" : "image/png", data = Convert.ToBase64String(matrix.Image) } });
        }
        // The original capture comes after the matrix and before the materials, which matches the
        // audit's index rules.
        GeminiProjectStore.AppendOriginal(parts, originalCapture);
        MaterialReferencePayload.Append(parts, materials);
        // Camera-only requests end with the approved-angle text. Swatch boards repeat ExactBoard
        // after the final instruction. All other requests use the final instruction alone.
        var finalInstruction = cameraOnly
            ? ProjectRenderWorkflow.ApprovedAngleInstructions + " " + PhotographicStyle.FinalInstruction
            : swatches ? PhotographicStyle.FinalInstruction + " " + ExactBoard : PhotographicStyle.FinalInstruction;
        if (hasMaterialReferences)
        {
            finalInstruction += '\n' + MaterialReferencePayload.PhotographicScope +
                " Apply those relative instructions only as far as the original surfaces reasonably allow, " +
                "without altering walls, ceilings, floor, windows, doors, roof, or furniture geometry.";
        }
        // The closing text part is the last item of the request.
        parts.Add(new { text = HostApp.Text(finalInstruction) });
        // Serializes each part, keeps only those with inline_data, and numbers them among images
        // only. For example, with a matrix, an original capture and two materials, indexes 0 to 4
        // are the capture, the matrix, the original, then two materials, reported as 1 to 5.
        var auditParts = parts.Select(part => JsonSerializer.SerializeToElement(part))
            .Where(part => part.TryGetProperty("inline_data", out _))
            .Select((part, index) =>
            {
                var data = part.GetProperty("inline_data");
                // Decodes the base64 that was actually placed in the part, so the byte count and
                // hash describe exactly what is sent.
                var bytes = Convert.FromBase64String(data.GetProperty("data").GetString()!);
                // The original capture sits at image index 1 when there is no matrix and at index
                // 2 when there is one. Any image after the known slots is labelled as an
                // individually selected material.
                var role = index == 0 ? "cena original do Revit"
                    : matrix is not null && index == 1 ? (swatches ? "folha completa de materiais selecionados individualmente" : "matriz de referência")
                    : originalCapture is not null && index == (matrix is null ? 1 : 2) ? "render original de referência (contexto, não material)"
                    : "material selecionado individualmente";
                return new
                {
                    index = index + 1,
                    role,
                    mimeType = data.GetProperty("mime_type").GetString(),
                    bytes = bytes.Length,
                    sha256 = RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(bytes))
                };
            }).ToArray();
        // The profile and mode fields follow the same cameraOnly, swatch and matrix choice used to
        // build the request text.
        var audit = JsonSerializer.Serialize(new
        {
            requestProfile = cameraOnly ? "approved-render-preserving-camera"
                : swatches ? "capture-preserving-camera-material-board" : "capture-preserving-camera",
            matrixMode = matrix is null ? "Conformar a imagem completa; a captura da cena e a instrução definem ângulo, composição e geometria."
                : swatches ? "Cobrir a cena com materiais reais sem alterar sua perspectiva."
                : "Conformar a imagem completa aplicando a matriz à perspectiva atual da câmera.",
            matrixImageSentToRenderer = matrix is not null,
            images = auditParts
        });
        var result = await SendAsync(key, model, size, aspectRatio, HostApp.Text(styleText), parts, cancellationToken);
        // Returns a copy of the record with the audit JSON added; the image bytes and feedback
        // from PostAsync are unchanged.
        return result with { RequestAuditJson = audit };
    }

    /// <summary>Recompresses the matrix and materials in steps until the inline payload fits.</summary>
    internal static (GeminiProjectReference? Matrix, IReadOnlyList<PreparedMaterialReference>? Materials) FitReferences(
        int captureBytes,
        GeminiProjectReference? matrix,
        IReadOnlyList<PreparedMaterialReference>? materials)
    {
        // Total reads the current matrix and materials on each call, so each stage sees the result
        // of the one before. The capture size is fixed and never reduced here.
        var limit = 71303168L;
        long Total() => captureBytes + (matrix?.Image.Length ?? 0) +
            (materials?.Sum(m => (long)(m.Image?.Length ?? 0)) ?? 0);
        // Stage one compacts the matrix only if it is over 2,500,000 bytes. For example, capture
        // 20,000,000 plus matrix 4,000,000 plus materials 50,000,000 gives 74,000,000, which is
        // over the limit, so both are recompressed.
        if (Total() > limit)
        {
            if (matrix is not null && matrix.Image.Length > 2500000)
            {
                matrix = matrix with { Image = Compact(matrix.Image, 2560, 92) };
            }
            materials = Recompact(materials, 1500000, 1600, 90);
        }
        // Stages two and three compact the matrix unconditionally and use smaller sides, lower
        // quality and lower material thresholds. Compact keeps an image unchanged when the output
        // would not be smaller.
        if (Total() > limit)
        {
            if (matrix is not null)
            {
                matrix = matrix with { Image = Compact(matrix.Image, 1920, 88) };
            }
            materials = Recompact(materials, 600000, 1200, 86);
        }
        if (Total() > limit)
        {
            if (matrix is not null)
            {
                matrix = matrix with { Image = Compact(matrix.Image, 1440, 82) };
            }
            materials = Recompact(materials, 300000, 900, 82);
        }
        // Returns whatever the last stage reached, even if it is still over the limit; the callers
        // apply their own size checks afterwards.
        return (matrix, materials);
    }

    /// <summary>Recompresses every material whose image is larger than the given size.</summary>
    internal static IReadOnlyList<PreparedMaterialReference>? Recompact(IReadOnlyList<PreparedMaterialReference>? list,
        int over, int side, int quality)
    {
        // When no image is over the threshold, the same list instance is returned and no decoding
        // happens.
        if (list is null || !list.Any(m => m.Image is { } image && image.Length > over))
        {
            return list;
        }
        // Builds a new list with the same order. Only oversized images are replaced, and entries
        // with a null image pass through unchanged.
        return list.Select(m => m.Image is not { } image || image.Length <= over
            ? m
            : m with { Image = Compact(image, side, quality) }).ToList();
    }

    /// <summary>Rewrites one oversized image at smaller dimensions and quality.</summary>
    internal static byte[] Compact(byte[] bytes, int maxSide, int quality)
    {
        try
        {
            var decoder = BitmapFrame.Create(new MemoryStream(bytes), BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            BitmapSource image = decoder;
            // Only scales down. For example, a 5120×2880 image with maxSide 2560 gets scale 0.5
            // and becomes 2560×1440; images already within maxSide keep scale 1.
            var scale = Math.Min(1.0, maxSide / (double)Math.Max(decoder.PixelWidth, decoder.PixelHeight));
            if (scale < 1)
            {
                image = new TransformedBitmap(decoder, new System.Windows.Media.ScaleTransform(scale, scale));
            }
            // Converting to Bgr24 drops any alpha channel before JPEG encoding. The output is
            // therefore JPEG whatever the input format, and later MIME detection reports it as
            // JPEG.
            image = new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgr24, null, 0);
            var encoder = new JpegBitmapEncoder { QualityLevel = quality };
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var output = new MemoryStream();
            encoder.Save(output);
            // A re-encode that is no smaller is discarded, so this method never increases the
            // size.
            return output.Length < bytes.Length ? output.ToArray() : bytes;
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException
            or InvalidOperationException)
        {
            return bytes; // keep the original image when the codec cannot decode it
        }
    }

    /// <summary>Reduces an oversized capture while preserving its aspect ratio.</summary>
    internal static byte[] ReduceCapture(byte[] png)
    {
        // Unlike Compact, decode errors are not caught here and propagate to RenderAsync.
        using var stream = new MemoryStream(png);
        var decoder = System.Windows.Media.Imaging.BitmapFrame.Create(stream,
            System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        var current = Math.Max(decoder.PixelWidth, decoder.PixelHeight);
        // Captures whose longest side is at most 3072 pixels are returned byte-for-byte unchanged.
        if (current <= MinimumCaptureSide) { return png; }
        // For example, a 6144×3456 capture gets scale 0.5 and becomes 3072×1728, which keeps its
        // aspect ratio.
        var scale = MinimumCaptureSide / (double)current;
        var image = new System.Windows.Media.Imaging.TransformedBitmap(decoder, new System.Windows.Media.ScaleTransform(scale, scale));
        // Re-encodes as PNG, so the PNG check in RenderAsync still passes after reduction.
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    internal static string MimeOf(byte[] image)
    {
        // Returns image/png for anything not recognised as JPEG.
        return GeminiSessionStore.ImageExtension(image) == ".jpeg" ? "image/jpeg" : "image/png";
    }

    internal static Task<GeminiImageResult> EditDetailAsync(string key, string model, string size,
        string instruction, byte[] crop, string ratio, CancellationToken token,
        IReadOnlyList<ChatPhoto>? references = null)
    {
        // The edit rule is prefixed directly to the user instruction, followed by the crop with
        // its detected MIME type.
        var parts = new List<object> { new { text = ModelCatalog.EditRule + instruction },
            new { inline_data = new { mime_type = MimeOf(crop), data = Convert.ToBase64String(crop) } } };
        // Passes the crop length along with the references, so ChatPhoto.Append receives the byte
        // count already used by the crop.
        if (references != null) { ChatPhoto.Append(parts, references, crop.Length); }
        // The system instruction adds the mask, colored-cursor and per-path replacement rules to
        // the photographic rules.
        return new GeminiImageClient(DefaultClient).SendAsync(key, model, size, ratio,
            HostApp.Text(PhotographicStyle.PhotoBrief + " " + PhotographicStyle.RealCameraRule + " " +
                PhotographicStyle.ArchitectureRule + " " + PhotographicStyle.FocusRule) +
            " Edit only inside the white area and preserve every unmasked pixel including its exact 180 px image frame. " +
            "The white edit region and red annotations are instructions only and must be removed from the final image; do not include markers inside the result picture. " +
            "Use every colored cursor independently: green is add, blue is replace, yellow is remove, red is Nano Banana, and orange is another model. Their visual order does not imply priority. " +
            "For every colored cursor, work from its own square tip and connected path. A blue, green, or yellow path and its own reference crop identify the requested alteration even when that region is at a window opening. " +
            "Do not state that the path originates outside an opening unless an existing opening is actually present there; the path conveys intent, not facts about the architecture. " +
            "When several replacement crops and renders are provided, apply each to its own path; merge paths and crops only when they clearly indicate the same result.",
            parts, token);
    }

    internal static Task<GeminiImageResult> RenderPlanAsync(string key, string model, string size,
        byte[] plan, byte[]? map, string? legend, byte[]? approved, string? sheet,
        string? finishes, string? extra, string? ratio, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(key)) { throw new ArgumentException("Chave de API ausente ou inválida."); }
        _ = BaseOutputUsd(model, size);
        // The combined plan is always sent as image/png, so other formats are refused.
        if (GeminiSessionStore.ImageExtension(plan) != ".png") { throw new ArgumentException("A planta combinada deve ser PNG."); }
        // The map and approved images count toward the ceiling even when they are not sent, for
        // example a map without a legend.
        if (plan.Length + (map?.Length ?? 0) + (approved?.Length ?? 0) > MaxInlineBytes)
        {
            throw new ArgumentException($"Arquivos referência demais (limite ≈{MaxInlineBytes / 1048576} MB em Base64).");
        }
        // Blank finishes fall back to the default finishes. Extra text is appended after the
        // Additional label only when it is not blank.
        var instruction = RenderFormats.PlanPrefix + (string.IsNullOrWhiteSpace(finishes) ? FloorPlanStyle.DefaultFinishes : finishes.Trim()) +
            (string.IsNullOrWhiteSpace(extra) ? string.Empty : RenderFormats.Additional + extra.Trim());
        var parts = new List<object>();
        // When present, the sheet text comes first, before the instruction.
        if (!string.IsNullOrWhiteSpace(sheet))
        {
            parts.Add(new { text = FloorPlanStyle.SheetLabel + sheet.Trim() });
        }
        parts.Add(new { text = instruction });
        parts.Add(new { text = HostApp.Text(FloorPlanStyle.PlanLabel) });
        parts.Add(new { inline_data = new { mime_type = "image/png", data = Convert.ToBase64String(plan) } });
        // The map is sent only together with a non-blank legend, which is placed in its label.
        if (map is not null && !string.IsNullOrWhiteSpace(legend))
        {
            parts.Add(new { text = FloorPlanStyle.MapLabel + legend.Trim() });
            parts.Add(new { inline_data = new { mime_type = "image/png", data = Convert.ToBase64String(map) } });
        }
        if (approved is not null)
        {
            parts.Add(new { text = FloorPlanStyle.ApprovedLabel });
            parts.Add(new { inline_data = new { mime_type = GeminiSessionStore.ImageExtension(approved) == ".jpeg" ? "image/jpeg" : "image/png", data = Convert.ToBase64String(approved) } });
        }
        parts.Add(new { text = FloorPlanStyle.FinalInstruction });
        return new GeminiImageClient(DefaultClient).SendAsync(key, model, size, ratio, FloorPlanStyle.Rules, parts, token);
    }

    internal static Task<GeminiImageResult> EditPlanAsync(string key, string model, string size,
        string instruction, byte[] crop, string ratio, CancellationToken token)
    {
        var parts = new List<object> { new { text = RenderFormats.PlanEditPrefix + instruction },
            new { inline_data = new { mime_type = "image/png", data = Convert.ToBase64String(crop) } } };
        // The crop is always labelled image/png, and floor-plan edit rules serve as the system
        // instruction.
        return new GeminiImageClient(DefaultClient).SendAsync(key, model, size, ratio,
            FloorPlanStyle.EditRules, parts, token);
    }

    internal static Task<GeminiImageResult> ExpandAsync(string key, string model, string size,
        byte[] padded, string ratio, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(key)) { throw new ArgumentException("Chave de API ausente ou inválida."); }
        _ = BaseOutputUsd(model, size);
        if (GeminiSessionStore.ImageExtension(padded) != ".png") { throw new ArgumentException("A imagem ampliada deve ser PNG."); }
        // Caps the padded image at 20971520 bytes, separately from MaxInlineBytes.
        if (padded.Length > 20971520) { throw new ArgumentException("Ampliação grande demais (limite de 20 MB)."); }
        // Only these three ratios are accepted; the same value goes into the prompt text and the
        // aspectRatio config.
        if (ratio is not ("1:1" or "4:3" or "16:9"))
        {
            throw new ArgumentException("Proporção de ampliação inválida.");
        }
        var parts = new List<object>
        {
            new { text = RenderFormats.ExpandPrefix + ratio + RenderFormats.ExpandSuffix },
            new { inline_data = new { mime_type = "image/png", data = Convert.ToBase64String(padded) } }
        };
        return new GeminiImageClient(DefaultClient).SendAsync(key, model, size, ratio,
            HostApp.Text(PhotographicStyle.RealCameraRule) + " " + FloorPlanStyle.EditRules, parts, token);
    }

    /// <summary>
    /// Instance method, so it sends through this instance's client; CloseUpClient provides one over
    /// the shared client.
    /// </summary>
    internal Task<GeminiImageResult> GenerateCloseUpAsync(string key, string model, string size,
        byte[] context, byte[] detail, string scene, string description, CancellationToken token,
        IReadOnlyList<ChatPhoto>? references = null, string style = "faithful")
    {
        BaseOutputUsd(model, size);
        // The reference photos are not part of this sum; they are passed separately to
        // ChatPhoto.Append.
        if (context.Length + detail.Length > MaxInlineBytes) { throw new ArgumentException("Vistas referência demais."); }

        if (scene is not (RenderFormats.Interior or RenderFormats.Exterior)) { throw new ArgumentException("Close-up inválido."); }
        // Styles other than faithful use the exact prompts from ProjectRenderWorkflow. The
        // faithful style uses the inline interior or exterior sentences.
        var scenePrompt = style != RenderFormats.FaithfulStyle
            ? (scene == RenderFormats.Interior ? ProjectRenderWorkflow.ExactCloseUpPrompt : ProjectRenderWorkflow.ExactExteriorCloseUpPrompt)
            : (scene == RenderFormats.Interior
                ? "Com base na primeira referência, crie um close-up photoreal interior fotografado no espaço selecionado."
                : scene == RenderFormats.Exterior
                    ? "Com base na primeira referência, crie um close-up photoreal exterior fotografado no espaço selecionado."
                    : throw new ArgumentException("Close-up inválido."));
        var fidelity = style == RenderFormats.FaithfulStyle;
        var FaithfulCloseUp = () => ProjectRenderWorkflow.ExactCloseUpGeometryContract + " " + PhotographicStyle.RealCameraRule;
        // Faithful adds the geometry contract and the real-camera rule; any other style adds a
        // creative language from CreativeCloseUp.
        var styleAugmentation = fidelity ? FaithfulCloseUp() : CreativeCloseUp(style);
        // Both the context and detail images are always labelled image/jpeg.
        var parts = new List<object> { new { text = scenePrompt + " " + description },
            new { text = "Contexto da câmera e DPI:" },
            new { inline_data = new { mime_type = "image/jpeg", data = Convert.ToBase64String(context) } },
            new { text = fidelity
                ? ProjectRenderWorkflow.ExactCloseUpDetailInstruction
                : "Material e iluminação de referência:" },
            new { inline_data = new { mime_type = "image/jpeg", data = Convert.ToBase64String(detail) } } };
        var final = string.Empty;
        if (references is { Count: > 0 })
        {
            // Every reference must be non-null, have a Number of at least 1 and carry JPEG bytes,
            // and Numbers must not repeat. For example, two photos both numbered 2 are rejected.
            if (references.Any(photo => photo is null || photo.Number < 1 || photo.Jpeg is null ||
                GeminiSessionStore.ImageExtension(photo.Jpeg) != ".jpeg") ||
                references.Select(photo => photo.Number).Distinct().Count() != references.Count)
            {
                throw new ArgumentException("Referência em campo inválida.");
            }
            // Reference photos require a description that says how to use them.
            if (string.IsNullOrWhiteSpace(description))
            {
                throw new ArgumentException("Descreva como a referência deve ser usada.");
            }
            ChatPhoto.Append(parts, references, context.Length + detail.Length);
            final = " Each reference marked on-site is supplemental design intent. Translate it into the " +
                "mandatory close-up image-1 geometry; do not copy its composition, source geometry, text, or overlay.";
        }
        // Interior close-ups use the horizontal ratio and exterior ones the vertical ratio.
        return SendAsync(key, model, size,
            scene == RenderFormats.Interior ? RenderFormats.HorizontalRatio : RenderFormats.VerticalRatio,
            styleAugmentation + final, parts, token);
    }

    /// <summary>
    /// Unknown styles fall to the default language, and the realism rule is appended in every case.
    /// </summary>
    private static string CreativeCloseUp(string style) => style switch
    {
        StyleOptionCatalog.StyleModern => "Use a contemporary architectural language with clear planes and natural material continuity.",
        StyleOptionCatalog.StyleClassic => "Use a disciplined classic architectural language with balanced proportions and restrained ornament.",
        _ => "Use a refined architectural language, preferring contemporary clarity unless the view instructions require another character."
    } + " " + PhotographicStyle.RealismRule;

    internal static GeminiImageClient CloseUpClient() => new(DefaultClient);

    public static Task<GeminiImageResult> GenerateTextureAsync(string key, string description, byte[]? photo,
        CancellationToken token)
    {
        // Keys are rejected when blank or when they contain a carriage return or line feed.
        if (string.IsNullOrWhiteSpace(key) || key.Contains('\r') || key.Contains('\n')) { throw new ArgumentException("Chave de API ausente ou inválida."); }
        // Either a description or a photo is enough; an empty description with a photo is allowed.
        if (string.IsNullOrWhiteSpace(description) && photo == null) { throw new ArgumentException("Descreva a textura ou anexe uma foto de referência."); }
        var parts = new List<object> { new { text = FloorPlanStyle.TextureRules + description } };
        if (photo != null)
        {
            // Photos not recognised as PNG are labelled JPEG.
            var mime = GeminiSessionStore.ImageExtension(photo) == ".png" ? "image/png" : "image/jpeg";
            parts.Add(new { inline_data = new { mime_type = mime, data = Convert.ToBase64String(photo) } });
        }
        var finalInstruction =
            "Use the photo as the material reference and write the exact reusable material or texture described in English.";
        // Model, size and ratio are fixed here, and the final instruction is passed as the system
        // instruction.
        return new GeminiImageClient(DefaultClient).SendAsync(key, ModelCatalog.Pro, RenderFormats.Standard,
            RenderFormats.Square, finalInstruction, parts, token);
    }

    private async Task<GeminiImageResult> SendAsync(string key, string model, string size, string? aspectRatio,
        string instructions, List<object> requestParts, CancellationToken cancellationToken)
    {
        // imageSize is always sent. aspectRatio is added only when given, so a null ratio leaves
        // the key out of the JSON instead of sending null.
        var config = new Dictionary<string, object?> { ["imageSize"] = size };
        if (aspectRatio is not null)
        {
            config["aspectRatio"] = aspectRatio;
        }
        // The instructions go in systemInstruction. All parts go in one user turn, and both image
        // and text responses are requested.
        var body = new
        {
            systemInstruction = new { parts = new[] { new { text = instructions } } },
            contents = new[] { new { role = "user", parts = requestParts } },
            generationConfig = new { responseModalities = new[] { "IMAGE", "TEXT" }, imageConfig = config }
        };
        return await PostAsync(key, model, body, cancellationToken);
    }

    /// <summary>
    /// Bypasses SendAsync, so no system instruction or imageConfig is sent. The rules travel in the
    /// final user text instead, and the output size is left to the model.
    /// </summary>
    internal static Task<GeminiImageResult> EditMaskedAsync(string key, string model, string instruction,
        byte[] baseImage, byte[] mask, CancellationToken token, IReadOnlyList<ChatPhoto>? references = null)
    {
        if (string.IsNullOrWhiteSpace(key)) { throw new ArgumentException("Chave de API ausente ou inválida."); }
        var styleText = HostApp.Text(PhotographicStyle.RealCameraRule + " " + PhotographicStyle.ArchitectureRule) +
            " Only the white masked area may change; every other pixel must remain identical. " +
            "Respect the edit scope: a masked detail may still change adjoining surfaces, and an object or fixture edit may update the lighting cast plus contact shadows. " +
            "Do not extend transparent glass beyond the original glazing; mullions, frames, curtains and interior content must remain separate. " +
            "If several images show the same finish or accessory, resolve that techne from their combined zoomed evidence — exact material type, not decoration. " +
            "Keep the finish connection soft and imperceptible: match floor, wall and skirting/baseboard (rodape) level, plane, grain, plank direction and lighting; no edge, hard transition or color seam. " +
            "Do not add unrequested light panels, couches, plants, decor, people, text, watermarks, signatures or invented architecture.";
        // The base image comes first and the mask second, each with an image_metadata label
        // stating its role. White areas in the mask may change and black areas are preserved.
        var parts = new List<object>
        {
            new
            {
                inline_data = new { mime_type = "image/png", data = Convert.ToBase64String(baseImage) },
                image_metadata = new { reference_type = "Base imutável da renderização:" }
            },
            new
            {
                inline_data = new { mime_type = "image/png", data = Convert.ToBase64String(mask) },
                image_metadata = new { reference_type = "Máscara binária: branco atualiza; preto preserva." }
            }
        };
        // Reference photos are placed between the mask and the closing text.
        if (references != null) { ChatPhoto.Append(parts, references, baseImage.Length + mask.Length); }
        parts.Add(new { text = styleText + " Pedido do usuário: " + instruction });
        return new GeminiImageClient(DefaultClient).PostAsync(key, model, new
        {
            contents = new[] { new { role = "user", parts } },
            generationConfig = new { responseModalities = new[] { "IMAGE", "TEXT" } }
        }, token);
    }

    private async Task<GeminiImageResult> PostAsync(string key, string model, object body,
        CancellationToken cancellationToken)
    {
        using var request = GeminiAccess.Request(HttpMethod.Post, model, key);
        request.Content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request, cancellationToken);
        // Called before the body is read, so an error status is handled there rather than parsed
        // as an image reply.
        await GeminiAccess.EnsureSuccessAsync(response, model, cancellationToken);
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // This InvalidOperationException does not match the catch filter below, so it reaches
            // the caller unchanged.
            if (root.TryGetProperty("promptFeedback", out var feedback) &&
                feedback.TryGetProperty("blockReason", out _))
            {
                throw new InvalidOperationException("A solicitação foi bloqueada pelos filtros de segurança do Google.");
            }
            // Keeps the raw JSON text of a top-level text property, if any, as feedback alongside
            // the image.
            var feedbackText = root.TryGetProperty("text", out var feedbackValue) ? feedbackValue.GetRawText() : null;
            if (root.TryGetProperty("candidates", out var candidates))
            {
                // Candidates and parts are scanned in order, and the first image part found ends
                // the scan.
                foreach (var candidate in candidates.EnumerateArray())
                {
                    if (!candidate.TryGetProperty("content", out var content) ||
                        !content.TryGetProperty("parts", out var responseParts))
                    {
                        continue;
                    }
                    foreach (var part in responseParts.EnumerateArray())
                    {
                        if (part.TryGetProperty("thought", out var thought) && thought.ValueKind == System.Text.Json.JsonValueKind.True)
                        {
                            continue; // internal reasoning, not the image
                        }
                        // Accepts both camelCase and snake_case keys for the image data.
                        if (!part.TryGetProperty("inlineData", out var inlineData) &&
                            !part.TryGetProperty("inline_data", out inlineData))
                        {
                            continue;
                        }
                        var dataText = inlineData.GetProperty("data").GetString();
                        var bytes = Convert.FromBase64String(dataText!);
                        // The detected extension is discarded; any exception that matches the
                        // filter below is reported as an invalid response.
                        _ = GeminiSessionStore.ImageExtension(bytes);
                        return new GeminiImageResult(bytes, feedbackText);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or FormatException or ArgumentException or IOException)
        {
            // Malformed JSON, a missing data property and bad base64 are all reported with one
            // generic message.
            throw new InvalidOperationException("Resposta inválida a partir da API Gemini.");
        }
        // Reached when the reply parses but no candidate holds an image part, for example one with
        // only thought or text parts.
        throw new InvalidOperationException("A API Gemini não retornou uma imagem.");
    }
}
