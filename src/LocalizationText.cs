/*
 * The session store's and the prompt client's messages, in the interface language.
 */
namespace CyteVan;

/// <summary>
/// Methods rather than constants, so each call asks Prompting.Localized again and picks the
/// language at that moment. Every entry passes the Portuguese text first and the English second; a
/// new entry keeps that order.
/// </summary>
internal static class LocalizationText
{
    /// <summary>
    /// Ends in ": " so the description of the element can be appended straight after it.
    /// </summary>
    internal static string AnalyzePlacementText() => Prompting.Localized(
        "Sugira onde e como colocar o elemento descrito a seguir, em poucas frases: ",
        "Suggest, in a few sentences, where and how to place the element described below: ");
    internal static string UploadingImageText() => Prompting.Localized("A enviar a imagem...", "Uploading the image...");
    internal static string GeminiAnalyzeFailedText() => Prompting.Localized("O Gemini não devolveu uma análise.", "Gemini returned no analysis.");
    internal static string SessionPromptRequiredText() => Prompting.Localized("A sessão precisa de um prompt.", "The session needs a prompt.");
    internal static string InitialInputMustBeJpgText() => Prompting.Localized("A imagem inicial tem de ser PNG.", "The initial image must be a PNG.");
    internal static string EditedImageMustBeJpgpngText() => Prompting.Localized("A imagem editada tem de ser JPG ou PNG.", "The edited image must be a JPG or PNG.");
    internal static string InvalidStoredSessionIdText() => Prompting.Localized("Id de sessão guardado inválido.", "Invalid stored session id.");
    internal static string StoredGeminiSessionMissingIdText() => Prompting.Localized("A sessão guardada não tem id.", "The stored session has no id.");
    internal static string StoredGeminiSessionMismatchText() => Prompting.Localized("A sessão guardada não corresponde à pasta.", "The stored session does not match its folder.");
    internal static string StoredInitialInputCacheChangedText() => Prompting.Localized("A imagem inicial guardada foi alterada.", "The stored initial image has changed.");
    /// <summary>
    /// States the limit as 100 MB in both languages; changing the figure means changing both
    /// strings.
    /// </summary>
    internal static string Imported4kImageLimitText() => Prompting.Localized("A imagem importada passa de 100 MB.", "The imported image is over 100 MB.");
    internal static string OriginalRenderSessionNotFoundText() => Prompting.Localized("A sessão do render original não existe.", "The original render session was not found.");
    internal static string InvalidGeminiSessionImageText() => Prompting.Localized("Imagem de sessão inválida.", "Invalid session image.");
}
