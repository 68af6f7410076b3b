/*
 * Sends a floor plan, with an optional utility map and approved sheet, to the Gemini
 * generateContent endpoint under a fixed system instruction and JSON schema. It turns the reply
 * into either a plain-text room report (AnalyzeAsync) or a list of located issues for a generated
 * image (CheckAsync). Both paths share one HttpClient, the image encoders and AskAsync, which
 * drops thought parts and parses the joined reply text as JSON. AlignToMask and StampWalls work
 * locally with WPF imaging. The first searches a small preview for a scale and shift that lays the
 * render's dark pixels over the mask's, then resamples at full size; the second blends the mask,
 * and optionally an openings image, into the photo as dark strokes.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
 using System.Text;
using System.Text.Json;

namespace CyteVan;

static class FloorPlanAnalysis
{
    /// <summary>
    /// One client is shared by every request. Redirects are not followed, and each call may run up
    /// to four minutes in addition to the caller's cancellation token.
    /// </summary>
    static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(4) };
    /// <summary>
    /// System instruction for AnalyzeAsync, sent verbatim. Editing it changes how the model reads
    /// the plan, but the reply's shape is fixed by the schema built in AnalyzeAsync.
    /// </summary>
    static readonly string AnalysisRules = """
        Leia a planta-base do ambiente, o mapa de utilidades e as pranchas aprovadas.
        A leitura vem em duas fontes: o desenho vetorial (dados externos, confiaveis) e
        sua propria interpretacao visual da imagem (confirmatoria). Quando as duas
        coincidirem a informacao esta confirmada; quando apenas uma trouxer, marque o
        ponto como "a confirmar". NUNCA use apenas a legenda do DWG sem olhar a imagem.
        Respeite a area do ambiente usada desde o inicio: nao a aumente, nao a reduza,
        nao a desloque e nao a confunda com a envoltoria estrutural. As dimensoes
        comparativas usadas na analise devem manter a proporcao exata da planta.
        Preserve a geometria exterior/retangular da planta usada. Cubas, tanques e
        equipamentos internos nao devem virar novo perimetro retangular.
        Quando a planta mostrar ao mesmo tempo a cota vertical e o destaque em verde
        da area/pavimento usado como referencia, descreva essa mesma area da mesma
        planta. NAO v olhar planta de outro pavimento no predio - isto e dado
        verificavel nos TextH e X,Y dos TextElement da planta usada: pela imagem, a
        cota da linha limpa do ambiente considerado deve aparecer na origem do texto
        verde e no X mais proximo dos TextElement de WALL das pranchas anteriores
        conferidas. Cota, por exemplo, 641,70 m e OUTRO nivel mesmo parecendo largura
        parecida: nao a use. Esse dado define a area do piso ate estas paredes
        anteriores. Paredes futuras ou areas livres da mesma planta ficam fora de largura,
        comprimento e area.
        Skeleton lines are topology only. Do not use wall count, line count or perimeter
        length as wall thickness or area, and do not duplicate a facade/party wall from
        multiple lines into a second exterior ring.
        O mapa de utilidades e um fundo em aplique/outline: linhas amarelas, verdes,
        vermelhas/magenta e pretas com projecao variada baixa/media/alta. Extraia
        apenas pontos estimados e nao declare uma projecao exata que nao esteja
        cotada nem convertidaESTRITAMENTE em centesimos de 0 a 1000 para a planta-base
        enviada. PROIBIDO reproduzir coordenadas de desenho, cotas, frames, XELdatas ou
        valores de exemplo hardcoded. Aceite somente distancias locais medidas dentro
        do proprio ambiente que acabou de ler; se algum valor aproximado parecer valor
        padrao de exemplo, use os pontos estimados no proprio desenho. Lembre: metros
        vem positivo a esquerda e negativo a direita; abaixo e positivo e acima e negativo.
        Forneca seis posicoes horizontais concretas sobre a imagem analisada: proxima da
        esquerda, antes da porta, centro, depois da porta, proxima da direita e desenho
        inteiro. Identifique percurso, portas, ar-condicionado, iluminacao, energia, DVP,
        gas, vacuo, agua quente/gelada, drenos, caldeiras/equipamentos com pontos 0-1000 e
        uma descricao tecnicamente critica de cada ponto. Classifique o perfil com
        consultorio/conforto/refrigeracao e use somente as condicoes cotadas.
        Extraia as dimensoes limpas do ambiente: largura de fora a fora, prolongamento
        completo de uma parede longitudinal, comprimento livre entre fachada interna e
        prolongamento completo da parede fundo, perimetro de fora a fora e area total
        do ambiente considerado menos paredes, shafts, infraestrutura oculta e ambientes
        internos fora do escopo. Não repita o desenho da planta por etapa. Por ex., cote
        apenas Janela a Janela, Porta a Fundo, hidráulica, contorno metálico, cada
        comprimento e profundidade assim que for inferido. Não use espessura da caixa-
        loja, zona de iluminação livre que não vai até a fachada, área estrutural de
        Steel Frame EL ou bounding box. não inclua área de portas como se não fossem uma
        parede. Antes do cálculo final considere o eixo da parede longitudinal como reta
        contínua: se a fachada interna, o comprimento externo do prolongamento tem
        valor distinto, confira primeiro se essas dimensões são comprimentos
        diferentes necessários para compensar o comprimento e largura desencontrados
        do prolongamento do eixo da parelheia. Ou se as dimensões dessas duas linhas
        indicam fatores diferentes, como se fosse inclinar. Ou é para se fazer mais para
        escolher. Mas nesse caso, não haverá área na área de um lugar e de outro, mas
        sim na área total do espaço, sem contar as paredes no solo que são menos havidas
        no máximo, se os comprimentos contem comprimentos diferentes, em todos os
        comprimentos oferecidos, menos no maior, somente se as indicações diferentes
        comprimentos não estiverem muito longo, afim de não virar perímetro distinto.
        Ao desconhecer de cada uma nesse solo e compor o prolongamento que encaixilhe
        como um eixo completo, finalizando com o maior certo, sem pão.
        """;
    /// <summary>
    /// System instruction for CheckAsync, sent verbatim. The reply shape comes from the ok/issues
    /// schema there, and only issues is read back.
    /// </summary>
    static readonly string CheckRules = """
        Compare a planta-base, texto/relatorio anterior, a linha opcional do mapa de
        utilidades e a imagem gerada. Primeira passada: decida se cada interferencia
        encontrada e bloqueante ou apenas info. Bloqueantes obrigatorias somente quando
        ocupam percurso, porta, fachada util, equipamento/climatizacao fisica ou desrespeito a condicao
        informada. Deixe dentro da parede apenas informacao de projecao, etiquetas de
        equipamentos de gases medicinais, numeracao teorica e dimensoes de construcao
        ineditas do fundo que nao ocupem ou bloqueiem passagem/equipamento. Divisorias
        Steel Frame EL metalicas ou centradas no plano ficam apenas informativas a
        menos que infrinjam largura livre, porta, fachada util ou percurso. Quando
        bloqueante, retorne a caixa em 0-1000 para desenho local na imagem; quando
        apenas informativa, retorne pontos locais [] sem ponto. Se ambos deixarem o
        ambiente viavel, aprove com retorno. Verifique cada resultado como segunda
        passada, inclusive se a imagem gerada esta invertida. UNIDADES DA COTA DO TEXTO:
        se ambos deixarem o ambiente viavel, fique num ou mais outros; responda
        com erros tecnicos do documento exato: retorna os eixos do caminho de raio>,
        retornando os eixos<<<de maneira >>>de passo=+  'subtracao, de cada ambiente
        cujo uso está dentro, cálculos de maneira <correta> <e alvo e>
        =adicao, de cada ameacado', a cada caso e 'zona
        local', perigo, para ultima <aqui, com os linhas correspondentes? E: onde devem
        ser soltas as 'as linhas geométricas' nesta <subtrair> ponto desembocara como<>,
        por completar ao metro =0.00ISO do retangulo>'ante'<'de 'eh 'cada ameacado'',no
        passo= 'para no' 'no sol solto:' teria de incluir distancia ao metro(portel,para
        correcao de erros) 'TBC H'um metros' ************ errado obreira replicar nada
        gerado ao contato com arquitetonicos, mas  >envergadura medida para certas
        <criterios 'nao estaria em codigo pode ser [TBC]DTA' para 'obter' uma.
        Em caso de erro a informacao/finalmente,podendo tmb ser necessario algum erro
        planejado 'O miolo';
        O "miolo" do ambiente (o espaço próprio da parede) deve conter o texto
        NÃO INTERROMPA O MIOLO OU OS MATERIAIS VÃO DAMPO DEPOIS AO MIOLO.
        Indiscutivelmente, o "prolongamento" do eixo indica informaçá-do de que  o
        desdobro ultrapasse o eixo tanto para baixo, como no desvio ao eixo, os casos
        de incoerências de largura, medirão até a parede e das glsoses diferentes e
        tmb é usado na indicação os vãos da parede. "Dependendo[ao contar area util
        util do ambiente, que não dependa de limpar onda, mas depende de contar o
        prolongamento como até a parede seguinte, deixando-as físicas no vão, menos
        se o prolongamento não for possível. Se for possível prolongar, nesse caso
        desconte o prolongamento da área do vão da parede. O problema está na
        informalização de que si deve descontar o prolongamento. Mas de um lado o
        i?traguente, ambios devem contar as paredes no ponto físico, pois não existem
        paredes inclência em longitude física, porém deve ser felta a distância
        danificação leitura.
        """;
    /// <summary>
    /// Wraps the approved sheet as an inline JPEG part. The bytes pass through
    /// MaterialReferenceImages.ForRequest before Base64 encoding.
    /// </summary>
    static object Image(byte[] bytes) => new { inlineData = new { mimeType = "image/jpeg", data = Convert.ToBase64String(MaterialReferenceImages.ForRequest(bytes)) } };
    /// <summary>
    /// Plans go as PNG so thin lines and small text are not blurred by lossy compression.
    /// </summary>
    static object PlanImage(byte[] bytes) => new { inlineData = new { mimeType = "image/png", data = Convert.ToBase64String(Scaled(bytes, 3072, true)) } };
    /// <summary>
    /// Generated renders go as JPEG at quality 92. Like plans, their long side is capped at 3072
    /// pixels.
    /// </summary>
    static object PhotoImage(byte[] bytes) => new { inlineData = new { mimeType = "image/jpeg", data = Convert.ToBase64String(Scaled(bytes, 3072, false)) } };
    /// <summary>
    /// Re-encodes an image with its longest side at most maxSide, keeping the aspect ratio. Smaller
    /// images keep their size but are still redrawn and re-encoded. For example, a 6144×4096 input
    /// gets factor 3072/6144 = 0.5 and becomes 3072×2048.
    /// </summary>
    static byte[] Scaled(byte[] bytes, int maxSide, bool png)
    {
        using var input = new MemoryStream(bytes);
        BitmapSource source = BitmapFrame.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        int longSide = Math.Max(source.PixelWidth, source.PixelHeight);
        // The same factor is used on both axes, so the plan's proportions are not distorted.
        if (longSide > maxSide) source = new TransformedBitmap(source, new ScaleTransform((double)maxSide / longSide, (double)maxSide / longSide));
        int width = source.PixelWidth, height = source.PixelHeight;
        DrawingVisual visual = new();
        using (DrawingContext context = visual.RenderOpen())
        {
            // Painting white first flattens any transparency, so transparent areas read as white
            // paper rather than dark pixels once JPEG drops alpha.
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            context.DrawImage(source, new Rect(0, 0, width, height));
        }
        // At 96 DPI one device-independent unit is one pixel, so the rects above cover the canvas
        // exactly.
        RenderTargetBitmap canvas = new(width, height, 96, 96, PixelFormats.Pbgra32);
        canvas.Render(visual);
        BitmapEncoder encoder = png ? new PngBitmapEncoder() : new JpegBitmapEncoder { QualityLevel = 92 };
        encoder.Frames.Add(BitmapFrame.Create(canvas));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }
    /// <summary>
    /// Posts one generateContent request with the system instruction, a single user turn built from
    /// parts, and a response schema. It returns the parsed JSON object as a clone so it outlives
    /// the disposed documents.
    /// </summary>
    static async Task<JsonElement> AskAsync(string key, string instructions, List<object> parts, object schema, CancellationToken token)
    {
        using HttpRequestMessage request = GeminiAccess.Request(HttpMethod.Post, "gemini-3.1-pro-preview", key);
        // Setting responseMimeType together with responseSchema asks the service for JSON matching
        // the schema rather than free text.
        request.Content = new StringContent(JsonSerializer.Serialize(new
        {
            systemInstruction = new { parts = new[] { new { text = instructions } } },
            contents = new[] { new { role = "user", parts = parts.ToArray() } },
            generationConfig = new { responseMimeType = "application/json", responseSchema = schema }
        }), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await Client.SendAsync(request, token);
        // Non-success statuses are handled by GeminiAccess before the body is read.
        await GeminiAccess.EnsureSuccessAsync(response, "gemini-3.1-pro-preview", token);
        using JsonDocument body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        // Only the first candidate is used. A reply missing candidates, content or parts throws
        // instead of yielding an empty result.
        if (!body.RootElement.TryGetProperty("candidates", out JsonElement candidates) ||
            candidates.GetArrayLength() == 0 ||
            !candidates[0].TryGetProperty("content", out JsonElement content) ||
            !content.TryGetProperty("parts", out JsonElement responseParts))
        {
            throw new InvalidOperationException("IA nao retornou interpretacao para a planta.");
        }
        using JsonDocument parsed= JsonDocument.Parse(string.Concat(responseParts.EnumerateArray()
            .Where(p => !p.TryGetProperty("thought", out JsonElement t) || t.ValueKind != JsonValueKind.True)
            .Select(p => p.TryGetProperty("text", out JsonElement t) ? t.GetString() : null)));
        // The text of every part not flagged thought = true is joined before parsing, because the
        // JSON can be split across parts; parts without text add nothing. Text that is not valid
        // JSON makes JsonDocument.Parse throw. Clone is needed because parsed is disposed on
        // return.
        return parsed.RootElement.Clone();
    }
    /// <summary>
    /// Returns the trimmed string value of a property. A missing, null or non-string property gives
    /// "", so report building never sees null.
    /// </summary>
    static string Str(JsonElement e, string name) => e.TryGetProperty(name, out JsonElement q) && q.ValueKind == JsonValueKind.String ? q.GetString()?.Trim() ?? "" : "";
    /// <summary>
    /// Builds the request parts, asks for rooms, exterior areas, wall notes and rules, then formats
    /// them as a Portuguese bullet report. The report has room lines, an optional exterior section,
    /// optional observations and optional technical conditions.
    /// </summary>
    internal static async Task<string> AnalyzeAsync(string key, byte[] plan, byte[]? map, string legend, string facts, byte[]? approved, string finishes, string extra, CancellationToken token)
    {
        // Order matters: the prompt tells the model to read only the first image, so the plan
        // image must come before the optional map and approved sheet.
        List<object> parts = new(){
            new { text = "PLANTA-BASE DO AMBIENTE (confiável: desenho vetorial + imagem abaixo):\n" + (string.IsNullOrWhiteSpace(facts) ? "Nao forneceu dados vetoriais." : facts.Trim()) },
            new { text = "Materiais já escolhidos:\n" + (string.IsNullOrWhiteSpace(finishes) ? "Nenhum." : finishes.Trim()) + (string.IsNullOrWhiteSpace(extra) ? "" : "\nNota atual do usuario: " + extra.Trim()) },
            new { text = "Analise apenas a primeira imagem abaixo para a leitura." },
            PlanImage(plan) };
        // The map is sent only when it comes with a non-blank legend; a map without legend text is
        // left out.
        if (map != null && legend.Trim().Length > 0)
        {
            parts.Add(new { text = "MAPA DE UTILIDADES (linha adicional; o ambiente a imprimir segue acima):\n" + legend.Trim() });
            parts.Add(PlanImage(map));
        }
        // The approved sheet is added last, with its own label, as a style reference.
        if (approved != null) { parts.Add(new { text = "Última prancha aprovada (referência de padrão dos perfis):" }); parts.Add(Image(approved)); }
        // rooms, exterior and rules are required, so GetProperty below can read them directly.
        // walls is optional, which is why its section is written only when non-empty.
        var schema = new
        {
            type = "object",
            properties = new
            {
                rooms = new { type = "array", items = new { type = "object", properties = new { name = new { type = "string" }, floor = new { type = "string" }, furniture = new { type = "string" }, notes = new { type = "string" } }, required = new[] { "name", "floor", "furniture" } } },
                exterior = new { type = "array", items = new { type = "object", properties = new { area = new { type = "string" }, material = new { type = "string" } }, required = new[] { "area", "material" } } },
                walls = new { type = "string" },
                rules = new { type = "array", items = new { type = "string" } }
            },
            required = new[] { "rooms", "exterior", "rules" }
        };
        JsonElement j = await AskAsync(key, AnalysisRules, parts, schema, token);
        StringBuilder sb = new();
        sb.AppendLine("INTERPRETAÇÃO TÉCNICA DA PLANTA (DWG vetorial confirmado por imagem):");
        // Each room becomes one line. For example, name "Sala", floor "porcelanato", furniture
        // "sofá" and notes "x" give "- Sala (porcelanato): sofá — x"; with empty notes the line
        // ends after the furniture.
        foreach (JsonElement p in j.GetProperty("rooms").EnumerateArray())
        {
            sb.Append("- ").Append(Str(p, "name")).Append(" (").Append(Str(p, "floor")).Append("): ").Append(Str(p, "furniture"));
            string src = Str(p, "notes"); sb.AppendLine(src.Length > 0 ? " — " + src : "");
        }
        // The "Áreas externas" heading appears only when at least one exterior entry came back.
        List<JsonElement> exterior = j.GetProperty("exterior").EnumerateArray().ToList();
        if (exterior.Count > 0)
        {
            sb.AppendLine().AppendLine("Áreas externas:");
            foreach (JsonElement x in exterior) sb.Append("- ").Append(Str(x, "area")).Append(": ").AppendLine(Str(x, "material"));
        }
        string walls = Str(j, "walls");
        if (walls.Length > 0) sb.AppendLine().Append("Observações: ").AppendLine(walls);
        // Rule strings are trimmed, and empty ones are dropped so the conditions heading appears
        // only when something remains.
        List<string> conditions = j.GetProperty("rules").EnumerateArray().Select(c => c.GetString()?.Trim() ?? "").Where(c => c.Length > 0).ToList();
        if (conditions.Count > 0) { sb.AppendLine().AppendLine("Condições técnicas que devem aparecer no desenho quando coerentes:"); foreach (string c in conditions) sb.Append("- ").AppendLine(c); }
        // The final Trim removes the trailing newline left by the last AppendLine.
        return sb.ToString().Trim();
    }
    /// <summary>
    /// Sends the earlier report text, the plan and the generated image, and returns up to eight
    /// problems. Each has a fix text and, when valid, a box on a 0–1000 scale.
    /// </summary>
    internal static async Task<List<PlanIssue>> CheckAsync(string key, byte[] plan, byte[] generated, string sheet, CancellationToken token)
    {
        // The plan image comes first and the generated image last, matching the prompt's "first
        // image" and "last image" labels.
        List<object> parts = new(){
            new { text = "TEXTO/RELATÓRIO ANTERIOR E ENTENDIMENTO BASEADO NO MAPA:\n" + (string.IsNullOrWhiteSpace(sheet) ? "Nao forneceu." : sheet.Trim()) },
            new { text = "Analise apenas a primeira imagem abaixo para a leitura." }, PlanImage(plan),
            new { text = "Imagem gerada (última imagem abaixo):" }, PhotoImage(generated) };
        var schema = new
        {
            type = "object",
            properties = new
            {
                ok = new { type = "boolean" },
                issues = new { type = "array", items = new { type = "object", properties = new { problem = new { type = "string" }, fix = new { type = "string" }, box_2d = new { type = "array", items = new { type = "integer" } } }, required = new[] { "problem", "fix", "box_2d" } } }
            },
            required = new[] { "ok", "issues" }
        };
        JsonElement j = await AskAsync(key, CheckRules, parts, schema, token);
        List<PlanIssue> issues = new();
        // At most eight issues are kept. The reply's ok flag is not read, so callers see only the
        // issue list.
        foreach (JsonElement x in j.GetProperty("issues").EnumerateArray().Take(8))
        {
            int[]? box = null;
            // A box is considered only when box_2d is an array of exactly four entries; anything
            // else leaves box null.
            if (x.TryGetProperty("box_2d", out JsonElement b) && b.ValueKind == JsonValueKind.Array && b.GetArrayLength() == 4)
            {
                // Integer entries are clamped to 0–1000, so 1200 becomes 1000 and -5 becomes 0. A
                // non-integer entry such as 12.5 or a string becomes -1, which marks the whole box
                // invalid.
                box = b.EnumerateArray().Select(v => v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? Math.Max(0, Math.Min(1000, n)) : -1).ToArray();
                // The entry at index 2 must exceed the one at index 0, and index 3 must exceed
                // index 1. For example, [100, 200, 50, 400] fails because 50 ≤ 100, so the issue
                // is kept without a box.
                if (box.Any(v => v < 0) || box[2] <= box[0] || box[3] <= box[1]) box = null;
            }
            string text = Str(x, "problem");
            // Issues with an empty problem text are dropped; the fix text may be empty.
            if (text.Length > 0) issues.Add(new PlanIssue(text, Str(x, "fix"), box));
        }
        return issues;
    }
    /// <summary>Reference photo: the model's drawing is roughly right but critically misplaced.
    /// Rigid sampling only moves pixels the model already drew (walls visible in both images).</summary>
    internal static byte[] AlignToMask(byte[] generated, byte[] mask)
    {
        // The search runs on a downscaled preview, and only the final resample uses the full-size
        // render.
        BitmapSource rendered = Decode(generated);
        int fw = rendered.PixelWidth, fh = rendered.PixelHeight;
        // The preview's long side is 420 pixels. For example, a 1600×1200 render gives
        // previewScale 0.2625 and a 420×315 preview.
        double previewScale = 420.0 / Math.Max(fw, fh);
        // The floor of 8 keeps the preview usable for very thin or small images.
        int sw = Math.Max(8, (int)(fw * previewScale)), sh = Math.Max(8, (int)(fh * previewScale));
        // Renders an image over white at preview size and marks pixels whose luma is below
        // threshold. Pbgra32 stores B, G, R, so weights 114/587/299 give BT.601 luma; pure red
        // (0,0,255) scores 76.
        bool[] Dark(BitmapSource source, int threshold)
        {
            DrawingVisual visual = new();
            using (DrawingContext context = visual.RenderOpen())
            {
                context.DrawRectangle(Brushes.White, null, new Rect(0, 0, sw, sh));
                context.DrawImage(source, new Rect(0, 0, sw, sh));
            }
            RenderTargetBitmap canvas = new(sw, sh, 96, 96, PixelFormats.Pbgra32);
            canvas.Render(visual);
            byte[] pixels = new byte[sw * sh * 4];
            canvas.CopyPixels(pixels, sw * 4, 0);
            bool[] output = new bool[sw * sh];
            for (int i = 0; i < output.Length; i++) output[i] = (pixels[i * 4] * 114 + pixels[i * 4 + 1] * 587 + pixels[i * 4 + 2] * 299) / 1000 < threshold;
            return output;
        }
        // The mask uses threshold 110 and the render a stricter 95, so only solid model ink counts
        // as a hit.
        bool[] target = Dark(Decode(mask), 110), made = Dark(rendered, 95);
        List<(int x, int y)> points = new();
        for (int y = 0; y < sh; y++) for (int x = 0; x < sw; x++) if (target[y * sw + x]) points.Add((x, y));
        // Fewer than 50 dark mask pixels in the preview is too little to fit, and the input is
        // returned unchanged.
        if (points.Count < 50) return generated;
        // Scaling is done about the preview centre, so a scale change alone does not shift the
        // image.
        double cx = sw / 2.0, cy = sh / 2.0;
        // Score a transform (radial scale + translation in preview pixels): share of the target
        // silhouette that lands on model ink.
        double Score(double scale, double dx, double dy)
        {
            int hits = 0;
            foreach (var p in points)
            {
                // Maps a mask pixel to where the render would need ink: (p − centre) · scale +
                // centre + shift, rounded. Positions outside the frame count as misses.
                int x = (int)Math.Round((p.x - cx) * scale + cx + dx), y = (int)Math.Round((p.y - cy) * scale + cy + dy);
                if (x >= 0 && y >= 0 && x < sw && y < sh && made[y * sw + x]) hits++;
            }
            return (double)hits / points.Count;
        }
        // Identity score, used both as the first best and as the baseline for the acceptance test.
        double current = Score(1.0, 0, 0);
        // This evaluates to 16, so the coarse shifts span ±16 preview pixels on each axis.
        int span = Math.Max(4, 16);
        double best = current, bestScale = 1, bestDx = 0, bestDy = 0;
        // Coarse grid: nine scales from 0.96 to 1.04 in 0.01 steps, with the 1.0401 bound
        // absorbing floating drift, times 33×33 shifts, for 9801 scores. Only strict improvements
        // over identity replace the winner.
        for (double scale = 0.96; scale <= 1.0401; scale += 0.01)
            for (int dy = -span; dy <= span; dy++)
                for (int dx = -span; dx <= span; dx++)
                {
                    double score = Score(scale, dx, dy); if (score > best) { best = score; bestScale = scale; bestDx = dx; bestDy = dy; }
                }
        double originalScale = 1, originalDx = 0, originalDy = 0;
        double bestFineScale = bestScale, bestFineDx = bestDx, bestFineDy = bestDy;
        // Fine grid around the coarse winner: seven scales in 0.002 steps and 5×5 half-pixel
        // shifts, for 175 scores. If none beats the coarse best, the fine values stay equal to it.
        for (double scale = bestScale - 0.006; scale <= bestScale + 0.0061; scale += 0.002)
            for (double dy = bestDy - 1; dy <= bestDy + 1.01; dy += 0.5)
                for (double dx = bestDx - 1; dx <= bestDx + 1.01; dx += 0.5)
                {
                    double candidate = Score(scale, dx, dy);
                    if (candidate > best) { best = candidate; bestFineScale = scale; bestFineDx = dx; bestFineDy = dy; }
                }
        // Keeps the input unless the fit beats identity by at least 0.02 of the silhouette and the
        // transform differs from identity. For example, 0.61 rising to 0.62 is rejected; the
        // transform must also move by at least 0.001 in scale or 0.25 preview pixels.
        if (best < current + 0.02 || (Math.Abs(bestFineScale - originalScale) < 0.001 && Math.Abs(bestFineDx - originalDx) < 0.25 && Math.Abs(bestFineDy - originalDy) < 0.25)) return generated;
        // Preview pixels back to model pixels; resample about the model center.
        double modelDx = bestFineDx / previewScale, modelDy = bestFineDy / previewScale;
        // Shifts are converted back to full-size pixels. With previewScale 0.2625, a 2-pixel
        // preview shift becomes about 7.6 render pixels; scale is unitless and carries over
        // unchanged.
        double mw = fw, mh = fh;
        TransformGroup group = new();
        // The group maps a render point q to (q − centre − shift) / scale + centre, the inverse of
        // the Score mapping. Ink the search found at (t − centre) · scale + centre + shift
        // therefore lands on mask pixel t.
        group.Children.Add(new TranslateTransform(-mw / 2 - modelDx, -mh / 2 - modelDy));
        group.Children.Add(new ScaleTransform(1 / bestFineScale, 1 / bestFineScale));
        group.Children.Add(new TranslateTransform(mw / 2, mh / 2));
        DrawingVisual moved = new();
        using (DrawingContext context = moved.RenderOpen())
        {
            // An untransformed copy is drawn first, so edges uncovered by the shifted copy keep
            // the original pixels instead of turning transparent.
            context.DrawImage(rendered, new Rect(0, 0, fw, fh));
            context.PushTransform(group);
            context.DrawImage(rendered, new Rect(0, 0, fw, fh));
            context.Pop();
        }
        // The output keeps the render's pixel size, so later stamping against the same mask lines
        // up.
        RenderTargetBitmap bitmap = new(fw, fh, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(moved);
        return LocalPhotoEdit.Encode(bitmap);
    }
    /// <summary>Stamps the model's ink over the generated photo as near-black walls.
    /// Returns null when the mask holds too little or too much ink.</summary>
    internal static byte[]? StampWalls(byte[] generated, byte[] mask, byte[]? openings = null)
    {
        // Works on a Bgra32 copy of the photo and a mask redrawn at the photo's size, darkening
        // photo pixels in proportion to how dark the mask is there.
        BitmapSource photo = Decode(generated);
        int w = photo.PixelWidth, h = photo.PixelHeight, row = w * 4;
        byte[] pixels = new byte[row * h];
        // Conversion to Bgra32 makes each pixel B, G, R, A at offsets i..i+3, the same layout as
        // the ink buffer, so one index serves both.
        new FormatConvertedBitmap(photo, PixelFormats.Bgra32, null, 0).CopyPixels(pixels, row, 0);
        BitmapSource ink = Decode(mask);
        DrawingVisual visual = new();
        using (DrawingContext context = visual.RenderOpen())
        {
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));
            // The mask is stretched to the photo's size whatever its own size or aspect ratio,
            // over white so transparent areas count as blank.
            context.DrawImage(ink, new Rect(0, 0, w, h));
        }
        RenderTargetBitmap canvas = new(w, h, 96, 96, PixelFormats.Pbgra32);
        canvas.Render(visual);
        byte[] inkPixels = new byte[row * h];
        canvas.CopyPixels(inkPixels, row, 0);
        long dark = 0;
        // Dark ink is counted with the same luma-below-110 test that AlignToMask uses for the
        // mask.
        for (int i = 0; i < inkPixels.Length; i += 4) if ((inkPixels[i] * 114 + inkPixels[i + 1] * 587 + inkPixels[i + 2] * 299) / 1000 < 110) dark++;
        double share = (double)dark / (w * h);
        // For a 1000×1000 photo, this means the mask must have between 2000 and 450000 dark
        // pixels.
        if (share < 0.002 || share > 0.45) return null; // nothing readable drawn
        for (int i = 0; i < pixels.Length; i += 4)
        {
            int grade = (inkPixels[i] * 114 + inkPixels[i + 1] * 587 + inkPixels[i + 2] * 299) / 1000;
            // Linear ramp: grade 80 or below gives full strength, 200 or above leaves the pixel
            // alone, and 140 gives 0.5, turning a photo value of 200 into 108. Anti-aliased mask
            // edges therefore blend softly instead of stepping.
            double alpha = Math.Max(0.0, Math.Min(1.0, (200 - grade) / 120.0));
            if (alpha <= 0) continue;
            pixels[i] = (byte)(pixels[i] * (1 - alpha) + 17 * alpha);
            pixels[i + 1] = (byte)(pixels[i + 1] * (1 - alpha) + 17 * alpha);
            pixels[i + 2] = (byte)(pixels[i + 2] * (1 - alpha) + 17 * alpha);
            // Stamped pixels are made fully opaque.
            pixels[i + 3] = 255;
        }
        // Openings are painted after the walls, so their lines stay visible where they cross wall
        // ink.
        if (openings != null) StampLines(pixels, w, h, openings);
        return LocalPhotoEdit.Encode(BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, row));
    }

    /// <summary>Doors, windows and openings must not disappear under floor and furniture. Dark
    /// pixels of the openings image are painted over the photo as dark lines.</summary>
    static void StampLines(byte[] pixels, int width, int height, byte[] openings)
    {
        int row = width * 4;
        DrawingVisual visual = new();
        using (DrawingContext context = visual.RenderOpen())
        {
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            context.DrawImage(Decode(openings), new Rect(0, 0, width, height));
        }
        RenderTargetBitmap canvas = new(width, height, 96, 96, PixelFormats.Pbgra32);
        canvas.Render(visual);
        byte[] lines = new byte[row * height];
        canvas.CopyPixels(lines, row, 0);
        long dark = 0;
        // Counting uses a looser threshold of 150 than the walls use, so faint opening lines still
        // count toward the share.
        for (int i = 0; i < lines.Length; i += 4) if ((lines[i] * 114 + lines[i + 1] * 587 + lines[i + 2] * 299) / 1000 < 150) dark++;
        double share = (double)dark / (width * height);
        // The dark share must lie between 0.02% and 20%; for a 1000×1000 image that is 200 to
        // 200000 pixels.
        if (share < 0.0002 || share > 0.2) return;
        for (int i = 0; i < pixels.Length; i += 4)
        {
            int grade = (lines[i] * 114 + lines[i + 1] * 587 + lines[i + 2] * 299) / 1000;
            // Grade 70 or below gives 0.9, 150 gives 0.45, and 230 or above gives nothing. The 0.9
            // cap keeps lines slightly translucent, and colour 34 is lighter than the walls' 17,
            // so the two stay distinguishable; the alpha byte is left as it was.
            double alpha = Math.Max(0, Math.Min(1, (230 - grade) / 160.0)) * 0.9;
            if (alpha <= 0) continue;
            pixels[i] = (byte)(pixels[i] * (1 - alpha) + 34 * alpha);
            pixels[i + 1] = (byte)(pixels[i + 1] * (1 - alpha) + 34 * alpha);
            pixels[i + 2] = (byte)(pixels[i + 2] * (1 - alpha) + 34 * alpha);
        }
    }
    /// <summary>
    /// Takes the first frame only. OnLoad reads it fully before the stream is disposed, and Freeze
    /// makes the bitmap immutable so it can be shared across threads.
    /// </summary>
    static BitmapSource Decode(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        BitmapFrame frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        frame.Freeze();
        return frame;
    }
}
