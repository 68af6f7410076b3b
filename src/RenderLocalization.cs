namespace CyteVan;

/// <summary>
/// Texts of the render preview (ImageComparison) in English and Portuguese; each follows Loc.En.
/// The drag hints are added after another hint, so they start with a separator.
/// </summary>
internal static class RenderLocalization
{
    public static string ApprovedLabel => Loc.Choose(Loc.En, "Approved", "Aprovado");
    public static string Base => Loc.Choose(Loc.En, "Base", "Base");
    public static string Prospection => Loc.Choose(Loc.En, "Proposal", "Proposta");
    public static string Fit => Loc.Choose(Loc.En, "Fit", "Ajustar");
    public static string PreviewOriginalHint => Loc.Choose(Loc.En, "Showing the original capture.", "Mostrando a captura original.");
    public static string PreviewPhotoHint => Loc.Choose(Loc.En, "Showing the render. Scroll to zoom.", "Mostrando o render. Role para ampliar.");
    public static string PreviewCompareHint => Loc.Choose(Loc.En, "Drag the divider to compare the original with the render.", "Arraste o divisor para comparar o original com o render.");
    public static string PreviewEnlargedHint => Loc.Choose(Loc.En, "Drag the divider to compare. The render has a different shape, so it is shown whole.", "Arraste o divisor para comparar. O render tem outra forma e aparece inteiro.");
    public static string PreviewResizedHint => Loc.Choose(Loc.En, "Drag the divider to compare. The render was fitted to the original's frame.", "Arraste o divisor para comparar. O render foi ajustado ao quadro do original.");
    public static string PreviewSideHint => Loc.Choose(Loc.En, "The original and the render side by side.", "O original e o render lado a lado.");
    public static string PreviewApprovedHint => Loc.Choose(Loc.En, "The approved image and the current render side by side.", "A imagem aprovada e o render atual lado a lado.");
    public static string PreviewCompareDragHint => Loc.Choose(Loc.En, " Shift+drag or middle-drag to pan.", " Shift+arrastar ou botão do meio para mover.");
    public static string PreviewZoomDragHint => Loc.Choose(Loc.En, " Drag to pan.", " Arraste para mover.");
    public static string PreviewFullscreenTitle => Loc.Choose(Loc.En, "Preview", "Pré-visualização");
    public static string ClosePreview => Loc.Choose(Loc.En, "Close", "Fechar");
}
