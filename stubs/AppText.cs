// Stand-in for the add-in's hidden-string holder AppText, looked up by an AppTextKey (one key
// serves many different texts, so the key does not identify the text), which is not part of the
// source. Like akx.bhk, each lookup returns a placeholder, the key's own name, in place of the
// hidden text; nothing here decodes anything.
namespace CyteVan;

public enum AppTextKey
{
    Actions_Delete_Button,
    Actions_Rename_Button,
    AnalysisProgressWindow_AnalyzeSelectionButton_ToolTip,
    AnalysisProgressWindow_ReAnalyzeButton_ToolTip,
    Analysis_Results_Label,
    CameraFrameWindow_ImageDisplay_Cs1731_Text,
    GeminiApiWindow_ApplyArea_ReviewInformationFailed_Text,
    GeminiApiWindow_CaptureViewFromBrowserCameraInteractiveSecondsTextBlock_Text,
    GeminiApiWindow_Cs1502_Text,
    GeminiApiWindow_Cs1546_Text,
    GeminiApiWindow_Cs1711_Text,
    GeminiApiWindow_Cs1713_Text,
    GeminiApiWindow_Cs1725_Text,
    GeminiApiWindow_Cs1739_Text,
    GeminiApiWindow_Cs9368_Text,
    GeminiApiWindow_DataAnalysisManager_,
    GeminiApiWindow_ImageDisplay_,
    GeminiApiWindow_ImageDisplay_Cs1478_Text,
    GeminiApiWindow_ImageDisplay_Cs1541_Text,
    GeminiApiWindow_ImageDisplay_Cs1546_Text,
    GeminiApiWindow_ImageDisplay_Cs1674_Text,
    GeminiApiWindow_ImageDisplay_Cs1688_Text,
    GeminiApiWindow_ImageDisplay_Cs1712_Text,
    GeminiApiWindow_ImageDisplay_Cs1719_Text,
    GeminiApiWindow_ImageDisplay_Cs1721_Text,
    GeminiApiWindow_SceneSummary_H2,
    GeminiApiWindow_Studio_ImageAsReferenceInformationFailed_Text,
    Help_AiGuide_Heading,
    SettingsSection_SettingsActions_Label,
    StudioReference_ImageDisplay_,
}

public static class AppText
{
    public static string Get(AppTextKey key) => key.ToString();
}
