/*
 * Keeps scene settings as plain note lines of the form "Interno | label: value" or "Externo |
 * label: value". Unscoped "label: value" lines are read as a shared fallback. Groups defines every
 * field and its choices, and Fields expands it per side. Merge uses that list to strip every
 * managed line from the user's notes before appending the new form values. Value and ChoiceValue
 * read settings back from the split lines, where the last matching line wins. ForScene filters the
 * merged notes for one scene and appends garage-car lines chosen by the exterior horizon setting.
 */
namespace CyteVan;

/// <summary>
/// Structured specification data behind the scene notes. Interior and exterior stay separate; "Both"
/// groups contribute to both sides.
/// </summary>
internal static class SceneSpecificationNotes
{
    /// <summary>Start of an interior specification line, as Key writes it.</summary>
    internal const string Prefix = "Interno | ";
    /// <summary>Start of an exterior specification line, as Key writes it.</summary>
    internal const string LegacyPrefix = "Externo | ";
    internal const string CustomSurroundings = "Entorno personalizado";
    internal const string Car = "Carro na garagem";
    internal const string Model = "Modelo do carro";
    internal const string AddCar = "Adicionar";
    internal const string KeepCars = "Preservar veículos da captura";
    internal const string CustomCar = "Personalizado";
    internal const string CustomCars = "Veículos personalizados";
    internal const string CustomPeople = "Pessoas personalizadas";

    /// <summary>
    /// Any area other than Interior, including Both, gets the exterior prefix, so
    /// Key(SpecArea.Interior, "Piso") gives "Interno | Piso: " and every other area gives "Externo
    /// | …". The trailing colon and space are part of the prefix that Read and Merge match.
    /// </summary>
    internal static string Key(SpecArea area, string label) => (area == SpecArea.Interior ? "Interno | " : "Externo | ") + label + ": ";

    /// <summary>
    /// Carriage returns are removed before splitting on line feeds, so CRLF and LF notes split
    /// alike. An empty string gives one empty line, not an empty array.
    /// </summary>
    internal static string[] Lines(string notes) => notes.Replace("\r", "").Split('\n');

    /// <summary>
    /// Takes the last line that starts with the prefix, compared ordinally and so case-sensitively,
    /// and returns the text after the prefix, trimmed. Null means no such line; an empty string
    /// means the line exists with no value. Taking the last match lets a later duplicate override
    /// an earlier one.
    /// </summary>
    static string? Read(IEnumerable<string> lines, string prefix)
    {
        string? line = lines.LastOrDefault(line => line.StartsWith(prefix, StringComparison.Ordinal));
        return line == null ? null : line[prefix.Length..].Trim();
    }

    /// <summary>
    /// Tries the scoped line first, then an unscoped "label: " line shared by both sides, then an
    /// empty string. The two horizon labels never fall back to an unscoped line. For example, with
    /// only "Cor do carro: Verde" in the notes, Value(lines, Interior, "Cor do carro") returns
    /// "Verde".
    /// </summary>
    internal static string Value(string[] lines, SpecArea area, string label)
    {
        string? scoped = Read(lines, Key(area, label));
        if (scoped != null) return scoped;
        if (label != "Horizon" && label != "Carro no Horizon" &&
            Read(lines, label + ": ") is string shared) return shared;
        return "";
    }

    /// <summary>Single-choice fields; the ones that comboboxes also let one type in keep any value.</summary>
    internal static string ChoiceValue(string[] lines, SpecArea area, string label, string fallback, string[] choices)
    {
        string? value = Read(lines, Key(area, label));
        // Only the scoped line counts here. For example, a typed "3m" for "Distância da câmera" is
        // kept, while "Mármore" for "Piso" is not among its choices and so gives the fallback.
        if (string.IsNullOrWhiteSpace(value) || (label != "Entrada de luz" && label != "Distância da câmera" && !choices.Contains(value))) value = null;
        return value ?? fallback;
    }

    /// <summary>
    /// Yields interior fields first, then exterior ones, each in Groups order. Groups marked Both
    /// are yielded under each side, so their fields appear twice, which gives Merge both prefixes
    /// for them.
    /// </summary>
    internal static IEnumerable<(SpecArea area, SpecField field)> Fields()
    {
        foreach (SpecArea area in new[] { SpecArea.Interior, SpecArea.Exterior })
            foreach (SpecGroup g in Groups.Where(g => g.Area == area || g.Area == SpecArea.Both))
                foreach (SpecField f in g.Fields)
                    yield return (area, f);
    }

    /// <summary>
    /// Replaces the managed lines in the user's own notes with the form values. Entries without
    /// data are left out.
    /// </summary>
    internal static string Merge(string original, IReadOnlyDictionary<string, string> values)
    {
        // Collects every prefix the form owns: the scoped and unscoped key of each field, the
        // choice keys and the four exterior horizon keys. Distinct removes the repeated unscoped
        // keys of Both groups.
        string[] managed = Fields().SelectMany(f => new[] { Key(f.area, f.field.Label), f.field.Label + ": " })
            .Concat(ChoiceKeys)
            .Append(Key(SpecArea.Exterior, "Horizonte"))
            .Append(Key(SpecArea.Exterior, "Horizon"))
            .Append(Key(SpecArea.Exterior, "Carro no Horizon"))
            .Append(Key(SpecArea.Exterior, "Entorno do carro")).Distinct().ToArray();
        // Each existing line with a managed prefix is dropped, so an old value disappears even
        // when values holds nothing for it. The user's other lines keep their order.
        var lines = Lines(original).Where(line => !managed.Any(p => line.StartsWith(p, StringComparison.Ordinal))).ToList();

        // One line is appended per non-blank value, in the dictionary's enumeration order. A
        // multi-line value is flattened, so "Luz suave\r\n nublado " becomes "Luz suave nublado".
        // Keys are used as given, so they must already carry the full prefix from Key.
        foreach ((string key, string value) in values)
            if (!string.IsNullOrWhiteSpace(value))
                lines.Add(key + string.Join(" ", Lines(value).Select(x => x.Trim())).Trim());
        // Trimming the outer line breaks removes the empty first line left when the original notes
        // were empty.
        return string.Join(Environment.NewLine, lines).Trim('\r', '\n');
    }

    /// <summary>
    /// The notes with only the chosen scene's lines: the other side's sections, the choice keys and
    /// the horizon lines are dropped. The horizon choice adds the garage car line or its
    /// composition, unless <paramref name="includeGarage"/> is off.
    /// </summary>
    internal static string ForScene(string notes, string scene, bool includeGarage = true)
    {
        string[] lines = Lines(notes);
        var kept = new List<string>();
        // The three horizon keys are dropped from the output, but they are read again below from
        // the unfiltered lines.
        string custom = Key(SpecArea.Exterior, "Horizon");
        string customCar = Key(SpecArea.Exterior, "Carro no Horizon");
        string customCarCnt = Key(SpecArea.Exterior, "Entorno do carro");
        foreach (string line in lines)
        {
            if (ChoiceKeys.Any(key => line.StartsWith(key, StringComparison.Ordinal)) || line.StartsWith(custom, StringComparison.Ordinal) || line.StartsWith(customCar, StringComparison.Ordinal) || line.StartsWith(customCarCnt, StringComparison.Ordinal)) continue;
            // Scene ids are matched exactly against "interior" and "exterior"; any other id keeps
            // both sides' scoped lines.
            if (scene == "interior" && line.StartsWith("Externo | ", StringComparison.Ordinal)) continue;
            if (scene == "exterior" && line.StartsWith("Interno | ", StringComparison.Ordinal)) continue;
            // Unscoped lines of the other side's sections.
            if (Groups.Any(g => ((g.Area == SpecArea.Interior && scene == "exterior") || (g.Area == SpecArea.Exterior && scene == "interior")) &&
                g.Fields.Any(f => line.StartsWith(f.Label + ": ", StringComparison.Ordinal)))) continue;
            // For scene "interior", "Externo | Sky: Noite" and "Sky: Noite" are both dropped. "Cor
            // do carro: Prata" stays, because Carro is a Both group and Both groups are never
            // filtered.
            kept.Add(line);
        }

        if (scene is "exterior" or "interior")
        {
            if (kept.Any(line => line.StartsWith("Interno | ", StringComparison.Ordinal) || line.StartsWith("Externo | ", StringComparison.Ordinal))) kept.Add("");
        }

        // The garage car line and its inside-the-garage combination.
        string? style = Read(lines, custom);
        // The style comes from the full lines, since the horizon line was filtered out of kept.
        // The or-pattern applies to style alone, so an interior scene gets the garage car line for
        // any of the three styles.
        bool showGarage = includeGarage && scene == "interior" && style is "Na garagem" or "Fachada" or "Carro com garagem";
        if (showGarage) kept.Add(SceneGenerator.GarageCarLine);
        // Each non-interior scene gets at most one composition line. "Na garagem" adds the colour
        // phrase only when a car colour is set, "Carro com garagem" adds a line only when a
        // surroundings text is set, and "Fachada" always adds its line.
        if (includeGarage && scene != "interior")
        {
            if (style == "Na garagem")
            {
                string? color = Read(lines, customCar);
                kept.Add("ECTE" + SceneGenerator.Conj + (string.IsNullOrWhiteSpace(color) ? "" : "na cor " + color + SceneGenerator.Conj) + "em garagem externa pequena" + SceneGenerator.Conj2 + SceneGenerator.CarAbientado);
            }
            else if (style == "Carro com garagem")
            {
                string? env = Read(lines, customCarCnt);
                if (!string.IsNullOrWhiteSpace(env))
                    kept.Add("ECIGF" + SceneGenerator.Conj + env + SceneGenerator.Conj2 + SceneGenerator.CarAbientado);
            }
            else if (style == "Fachada")
                kept.Add("EPE" + SceneGenerator.ConjEPE + SceneGenerator.Conj2 + SceneGenerator.CarAbientado);
        }
        // Joined without trimming, so empty lines at the start or end of the notes are kept.
        return string.Join(Environment.NewLine, kept);
    }

    /// <summary>
    /// Every form field with its fixed choice list, grouped by title and side. Order matters:
    /// Fields follows it, and LineCategory takes the first group holding a label.
    /// </summary>
    internal static readonly SpecGroup[] Groups =
    [
        new("Carro", SpecArea.Both, [new SpecField("Cor do carro", ["Montesano Gray", "Pinehurst Blue", "Medellin Red", "Prince Silver"]),
            new SpecField("Cor de destaque", ["Montesano Gray", "Pinehurst Blue", "Medellin Red", "Prince Silver"]),
            new SpecField("Contraste menor", ["Contraste pequeño", "Alto contraste", "Contraste médio"])]),
        new("Iluminação", SpecArea.Interior, [new SpecField("Iluminação", ["Normal (dia aberto)", "Baixa (pouca luz)", "Noite", "Iluminação durante a noite", "Entardecer"])]),
        new("Sky", SpecArea.Exterior, [new SpecField("Sky", ["Dia aberto", "Crepúsculo", "Noite", "Nublado", "Sombra"])]),
        new("Entrada de luz", SpecArea.Both, [new SpecField("Entrada de luz", ["Luz solar através da janela", "Luz suave", "Luz azulada"])]),
        new("Vidro", SpecArea.Both, [new SpecField("Reflexo do vidro", ["Transparente", "Moderado", "Muito reflexivo"]),
            new SpecField("Cor do vidro", ["Nenhum", "Padrão", "Transparente deserto", "Neutro", "Verde", "Azul"])]),
        new("Câmera", SpecArea.Interior, [new SpecField("Distância da câmera", ["2m", "Longe"]), new SpecField("Ângulo da câmera", ["Padrão", "Baixo", "Médio", "Alto"])]),
        new("Câmera (Exterior)", SpecArea.Exterior, [new SpecField("Ponto de vista", ["Ground level perspective", "By security camera", "View from outside", "Garage angle view"]),
            new SpecField("Áreas visíveis", ["Garagem", "Jardim", "Sem elementos", "Ambos garagem e jardim"])]),
        new("Cenário", SpecArea.Exterior, [new SpecField("Vista", ["View from the entrance", "Inclined angle view", "Inclined angle view with central gate", "From the ceiling down", "Horizonte baixo"]),
            new SpecField("Entrada visível", ["Fechado", "Aberto", "Fechado 2"]),
            new SpecField("Rua, casas e céu", ["Sem casas e ruas ao redor", "Com casas e ruas ao redor", "Somente céu"]),
            new SpecField("Intensidade do pôr do sol", ["Fraca", "Forte", "Moderada"])]),
        new("Cadeiras", SpecArea.Both, [new SpecField("Cadeiras", ["3D arquitetônico preto", "3D arquitetônico cinza", "3D arquitetônico branco", "Sem elementos", "Realistas"]),
            new SpecField("Quantidade de cadeiras", ["Padrão", "Baixo", "Médio", "Alto"])]),
        new("Detalhes", SpecArea.Both, [new SpecField("Acabamento", ["Apenas estrutura e elementos", "Realistas", "Sem elementos", "3D arquitetônico branco"]),
            new SpecField("Composições", ["Elementos sem as composições ornamentais", "Sem configurar detalhes", "Renderizar somente concreto aparente metálico", "Com composições ornamentais"]),
            new SpecField("Elementos externos", ["Grass", "Palm Tree pequeno", "Palm Tree grande", "Plants in jar", "Flor"]),
            new SpecField("Quantidade de detalhes", ["Alto", "Muito alto", "Médio", "Padrão"])]),
        new("Detalhes adicionais", SpecArea.Exterior, [new SpecField("Elemento da ilha", ["Grama", "Eucaliptus pequeno pequeno", "Jardim", "Eucaliptus pequeno", "Eucaliptus médio", "Eucaliptus grande"]),
            new SpecField("Quantidade de elementos", ["Nenhum", "Padrão", "2 elementos"])]),
        new("Plano de fundo", SpecArea.Both, [new SpecField("Área neutra (fundo/completar)", ["Remoção de fundo", "2 elementos", "Área adicional detalhada somente em estrutura cor neutra e esquadrias em preto", "Área adicional padronizada com grama verde sem exageros em demais elementos"])]),
        new("Detalhes do fundo", SpecArea.Interior, [new SpecField("Detalhes do fundo", ["Em volta terá o corte no terreno da calçada sem os parafusos", "Na área externa da casa terão mais parafusos nas vigas", "A estrutura interna se replicará no entorno", "Em volta do exterior iram replicar minimamente o ambiente interno"])]),
        new("Contexto da rua", SpecArea.Exterior, [new SpecField("Vizinhança", ["Casas vizinhas", "Sem elementos", "Área adicional padronizada com grama verde sem exageros em demais elementos", "Muros baixos", "Postes de iluminação"]),
            new SpecField("Calçada", ["Rua asfáltica", "Realistas", "Placas de trânsito", "Fiação"])]),
        new("Iluminação do Skybox", SpecArea.Exterior, [new SpecField("Céu do Skybox", ["Dia aberto com nuvens", "Sem elementos", "Céu limpo", "Céu dramático"])]),
        new("Móveis", SpecArea.Interior, [new SpecField("Estilo dos móveis", ["Padrão", "Mínimo", "Completo", "Decorado"]),
            new SpecField("Tom do tecido", ["Claro", "Escuro", "Neutro"]),
            new SpecField("Madeira", ["Carvalho", "Nogueira", "Freijó", "Pinus"]),
            new SpecField("Quantidade de móveis", ["Médio", "Mínimo", "Máximo", "Baixo"])]),
        new("Piso", SpecArea.Interior, [new SpecField("Piso", ["Liso", "Nenhum", "Padrão", "Madeira"])]),
        new("Paredes", SpecArea.Interior, [new SpecField("Acabamento das paredes", ["Pintura lisa", "Textura", "Tijolo aparente", "Concreto aparente"]),
            new SpecField("Janelas", ["Fechadas", "Entreabertas", "Aberto"]),
            new SpecField("Cortinas", ["Sem cortinas", "Cortinas leves", "Persianas"])]),
        new("Teto", SpecArea.Interior, [new SpecField("Acabamento do teto", ["Gesso", "Forro de madeira", "Laje aparente", "Liso"]),
            new SpecField("Iluminação do teto", ["Liso", "Spots embutidos", "Pendentes"])]),
        new("Decoração", SpecArea.Interior, [new SpecField("Estilo da decoração", ["Minimalista", "Contemporâneo", "Industrial", "Escandinavo"]),
            new SpecField("Plantas", ["Sem plantas", "Moderado", "Muitas plantas"]),
            new SpecField("Tons", ["Neutros", "Escuro", "Claro"])]),
    ];
    /// <summary>
    /// Eight scoped keys, four labels under each prefix, that Merge strips and ForScene never
    /// outputs. Only the first two labels are also form fields.
    /// </summary>
    private static readonly string[] ChoiceKeys = new[] { "Interno | ", "Externo | " }.SelectMany(prefix =>
        new[] { "Entrada de luz", "Distância da câmera", "Conectado", "Contexto" }.Select(label => prefix + label + ": ")).ToArray();
}
