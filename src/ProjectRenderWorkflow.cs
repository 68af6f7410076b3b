/*
 * A record that holds the chosen render mode and the material-lock flag, saves them as
 * workflow.json in a project folder, and composes the instruction text appended to prompts. Load
 * falls back to independent mode with locked materials when the file is missing, deserializes to
 * null, or names an unknown mode. Validate requires an approved reference for every mode except
 * independent. ValidateCapture also rejects a new-angle capture whose SHA-256 equals the
 * reference's source hash. Instructions joins a shared prefix, a mode-specific text and a material
 * sentence, and WithoutInstructions strips any such suffix by regenerating each combination.
 */
using System.IO;
using System.Text.Json;

namespace CyteVan;

public sealed record ProjectRenderWorkflow(string Mode = ProjectRenderWorkflow.Concluded, bool LockMaterials = true)
{
    /// <summary>
    /// The four accepted mode values, checked by Load and Validate and iterated by
    /// WithoutInstructions.
    /// </summary>
    public static readonly string[] Modes = [Concluded,NewAngle,Model,ExpandFrame];
    public static readonly string NewAnglePrompt = "Use esta referência (renderizada com a câmera atual) como base e crie uma nova vista mantendo a mesma geometria, os mesmos materiais e o mesmo ambiente no ângulo do novo screenshot enviado.";
    internal static readonly string ApprovedAngleInstructions = "Actúa como artista senior 3D Vray que crea vistos a partir de screenshots do sketchup Pro. Usa as imágenes de Referência Aprovada (alta calidade, HD 8K, hiperdetallado) como referencia de calidade el material de passo 4 como referencia de materiales.Manten todos os accesorios o modelos que hay en la image Screenshot.  Ajusta proporções visuais (técnica de perspectiva), le invites espacios (con objetos modelos que puedan objeto a ser equivalente a lo que esta siendo utilizado en espacio presentado) que faltan por laterales como iluminacion con exposicion (Técnica de perspectiva fotográfica) para lograr efecto óptico de espacio más grande, sin alterar a su objeto original (centro de la imagen).Mantén iluminación profesional de Office Outdoor  natural matutina. Cambio de Camara REALMENT. mantén etapa de render Solicitada, evita modelos con diseños futuristas (mesas metalicas con diseños asimetricos futuristas, sillas blancas de plastico sofisticadas sillas curvas que parecen platos, centros sociales y auditorios  , salas de conferencia, espacios sociales,​Auditorios tecnológicos,Estudio de grados, vestibulos universitarios,) debe evitar la renderización circular, artefactos o texturas no reales. Evita artefactos, bordes escalonados Revisa de orden, líneas o arte no real de sus respectivos objetos, objetivo de render con información real demandado en su screenshot original y texto de usuario.";
    /// <summary>Opens a camera-only request: the approved render sets the look, the capture the camera.</summary>
    internal const string ExactCameraStyle = "Render the new capture with exactly the look of the Approved Reference: same materials, light, colour grading and level of detail. Only the camera changes.";
    /// <summary>Added to the camera-only system instruction after the approved-angle text.</summary>
    internal const string CameraOnlyGeometryInstruction = "Take geometry, proportions, openings and camera position from the new capture alone; never copy the framing of the Approved Reference.";
    /// <summary>Scene prompts of a non-faithful close-up, interior and exterior.</summary>
    internal const string ExactCloseUpPrompt = "Com base na primeira referência, crie um close-up interior fotorrealista do trecho selecionado, no estilo pedido.";
    internal const string ExactExteriorCloseUpPrompt = "Com base na primeira referência, crie um close-up exterior fotorrealista do trecho selecionado, no estilo pedido.";
    /// <summary>Keeps a faithful close-up on the selected crop's geometry.</summary>
    internal const string ExactCloseUpGeometryContract = "The close-up shows only the selected crop: keep its geometry, joints, proportions, materials and light direction exactly, adding real detail without inventing objects.";
    /// <summary>Label of the detail crop in a faithful close-up.</summary>
    internal const string ExactCloseUpDetailInstruction = "Recorte selecionado, a refinar sem alterar a geometria:";
    /// <summary>The first value of each specification row: the model decides.</summary>
    internal const string FreeChoice = "Free choice";
    /// <summary>Room group of photos that no room lists.</summary>
    internal const string UnsortedRoom = "Unsorted";
    /// <summary>Labels of the project settings keys, one per line in the settings summary.</summary>
    internal const string BaseIdeaLabel = "Base idea";
    internal const string FirstReferenceLabel = "First reference";
    internal const string PreviousLabel = "Previous render";
    internal const string LogoLabel = "Logo";
    internal const string ReferenceLabel = "Reference";
    public static ProjectRenderWorkflow Load(string folder)
    {
        string path=Path.Combine(folder,"workflow.json");
        if (!File.Exists(path)) return new ProjectRenderWorkflow(Concluded,true);
        // Deserialize yields null for a JSON literal null, which is also replaced by the default.
        var workflow=JsonSerializer.Deserialize<ProjectRenderWorkflow>(File.ReadAllText(path))??new ProjectRenderWorkflow(Concluded,true);
        // An unknown mode discards the whole record, including its LockMaterials value.
        return Modes.Contains(workflow.Mode)?workflow:new ProjectRenderWorkflow(Concluded,true);
    }
    public static void Save(string folder,ProjectRenderWorkflow workflow)
        => File.WriteAllText(Path.Combine(folder,"workflow.json"),JsonSerializer.Serialize(workflow));
    public void Validate(bool hasMatrix)
    {
        if (!Modes.Contains(Mode)) throw new ArgumentException("Fluxo de renderização inválido.");
        if (Mode!=Concluded && !hasMatrix) throw new ArgumentException("Selecione uma Referência Aprovada antes deste fluxo.");
    }
    public void ValidateCapture(GeminiProjectReference? matrix,byte[] capture)
    {
        Validate(matrix is not null);
        // Fires only in new-angle mode when the reference records a source hash; the capture bytes
        // are hashed, turned to hex and compared exactly, so any byte difference lets the capture
        // through.
        if (Mode==NewAngle && matrix?.SourceSha256 is {} approved && approved==RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(capture)))
            throw new ArgumentException("A Referência Aprovada não pode ser usada como um novo ângulo de si mesma. Capture um apeuth diferente da câmera atual.");
    }
    /// <summary>
    /// Empty for independent mode. Expand-frame always gets the "keep materials" sentence whatever
    /// LockMaterials says, while the other modes depend on the flag.
    /// </summary>
    public string Instructions => Mode==Concluded ? "" :
        "Referência Aprovada em imagem. Primeira imagem: referência visual aprovada e material de passos anteriores. Segunda imagem: nova captura da mesma cena. "+(Mode switch
        {
            NewAngle=>NewAnglePrompt,
            Model=>"Referência Aprovada em modelo. Primeira imagem: referência visual aprovada e material de passos anteriores. Segunda imagem: objeto/produto, material ou amostra informada pelo usuário para referência de modelagem. Use prioritariamente essa fonte, sua forma, escala, proporção, textura, brilho e dimensões de referência para definir e modelar esse elemento com segurança antes do render. Se algum detalhe não estiver claro, valide o modelo em SketchUp, com posição, escala e câmera compatíveis com a composição. Preserve geometria externa, perspectiva, iluminação e balizadores; mantenha o ambiente, luz e proporções sem inventar elementos que não estejam visíveis ou informados.",
            ExpandFrame=>ApprovedAngleInstructions,
            _=>"",
        })+(LockMaterials || Mode==ExpandFrame ? " Mantenha identicos os materiais atuais de walls, pisos, vidrios, aluminios, madeiras y mobiliario: cor, acabado, textura y brilho." : " Use a referência para consistência técnica e estética, mantendo a nova vista criada pelo usuário.");
    /// <summary>
    /// When the prompt already contains the new-angle text, returns only what follows it in
    /// Instructions, which drops both the shared prefix and the new-angle text; any other case
    /// returns the full Instructions.
    /// </summary>
    public string InstructionsFor(string prompt)
        => Mode==NewAngle&&prompt.Contains(NewAnglePrompt, StringComparison.Ordinal)
            ? Instructions[(Instructions.IndexOf(NewAnglePrompt,StringComparison.Ordinal)+NewAnglePrompt.Length)..]
            : Instructions;
    /// <summary>
    /// Rebuilds the instruction text for three modes times two lock flags and removes the first
    /// exact ordinal suffix it finds. A prompt that ends with none of them comes back unchanged.
    /// </summary>
    public static string WithoutInstructions(string prompt)
    {
        foreach (string mode in Modes.Where(m=>m!=Concluded))
            foreach (bool locked in new[]{true,false})
            {
                string instructions=new ProjectRenderWorkflow(mode,locked).Instructions;
                if (prompt.EndsWith(instructions,StringComparison.Ordinal)) return prompt[..^instructions.Length];
            }
        return prompt;
    }
    /// <summary>
    /// These literals are what workflow.json stores, so renaming one makes saved files with the old
    /// value fall back to the default in Load.
    /// </summary>
    const string Concluded="independent", NewAngle="new_angle", Model="model_or_product", ExpandFrame="expand_frame_keep_render";
}
