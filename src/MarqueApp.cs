/*
 * The message vocabulary shared by the post and close-up editor pages and PostEditorWindow: the
 * property names and type values of the JSON messages, the expand formats with the ratio each one
 * asks for, and the texts and file filters the window shows. Request and command messages both
 * carry their kind in "type"; replies echo the request's "id".
 */
namespace CyteVan;

internal static class MarqueApp
{
    // Property names read from page messages.
    internal const string PostLocationType = "type";
    internal const string PostRequestType = "type";
    internal const string PostLocationSequence = "id";
    internal const string PostLocationAddress = "address";
    internal const string PostSourceImage = "image";
    internal const string PostFrameCount = "slides";
    internal const string PostExpandMode = "mode";
    internal const string PostDesignPrompt = "goal";
    internal const string CarouselFormat = "tone";
    internal const string PostNeighborhood = "project";
    internal const string PostComparativeLabels = "view";
    internal const string PostSaveFrames = "frames";
    internal const string PostSaveName = "name";

    // Commands of the close-up page.
    internal const string PostLocationAbort = "abort";
    internal const string PostLocationGenerate = "closeup";

    // Request and reply types of the post page. The logo action is sent as a bare JSON string.
    internal const string PostLogoAction = "logo";
    internal const string PostLogoType = "logo";
    internal const string PostCatalogType = "catalog";
    internal const string PostAiType = "ai";
    internal const string PostExpandType = "expand";
    internal const string PostSaveType = "save";

    // AI modes; each is also the PostAiRequest.Mode PostAi reads ("board" asks for designs, any
    // other for a caption), and the caption mode names the property holding the chosen layout.
    internal const string PostCarouselMode = "board";
    internal const string PostMarketingMode = "caption";

    // Expand formats and the ratio passed to the expand call for each: GeminiImageClient.ExpandAsync
    // takes 1:1, 4:3 and 16:9.
    internal const string PostSquareMode = "square";
    internal const string PostClassicMode = "classic";
    internal const string PostHorizontalMode = "horizontal";
    internal const string PostSquarePrompt = "1:1";
    internal const string PostClassicPrompt = "4:3";
    internal const string PostHorizontalPrompt = "16:9";

    internal const string PostLogoError = "Não foi possível configurar o logo: ";
    internal const string PostLogoCaption = "Logo";

    internal const string PostPngFilter = "Imagem PNG (*.png)|*.png";
    internal const string PostJpgFilter = "Imagem JPEG (*.jpg;*.jpeg)|*.jpg;*.jpeg";
    internal const string PostPdfFilter = "Documento PDF (*.pdf)|*.pdf";
}
