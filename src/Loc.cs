namespace CyteVan;

/// <summary>
/// Texts of the floor plan panel. Choose picks the English or the Portuguese text from En; the
/// named members are the texts the panel shows in more than one place.
/// </summary>
internal static class Loc
{
    /// <summary>
    /// True unless the machine's UI language is Portuguese.
    /// </summary>
    public static bool En => !System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("pt", StringComparison.OrdinalIgnoreCase);

    public static string Choose(bool en, string english, string portuguese) => en ? english : portuguese;

    public const string None = "";
    public const string FontSans = "Segoe UI";

    public const string NumCapture = "1";
    public const string NumGenerate = "2";
    public const string NumFinish = "3";

    public const string SectionCapture = "plan.capture";
    public const string SectionGenerate = "plan.generate";
    public const string SectionCheck = "plan.check";

    public static string TitleCapture => Choose(En, "Capture", "Capturar");
    public static string TitleGenerate => Choose(En, "Generate", "Gerar");
    public static string TitleCheck => Choose(En, "Check", "Conferir");

    public static string NeedChaveGoogle => Choose(En, "Enter your Google API key in the settings first.", "Informe primeiro a sua chave da API do Google nas configurações.");
    public static string FeitoVerEDesenhar => Choose(En, "Done. See the plan and draw on it.", "Pronto. Veja a planta e desenhe sobre ela.");
    public static string FeitoAjusteForaCorte => Choose(En, "Done. The adjustment was applied; outside the selection nothing changed.", "Pronto. O ajuste foi aplicado; fora da seleção nada mudou.");
    public static string TudoEmPlanta => Choose(En, "Everything is in the plan.", "Está tudo na planta.");
    public static string PedidoCancelado => Choose(En, "Request cancelled.", "Pedido cancelado.");
    public static string TempoExcedido => Choose(En, "The request took too long and was stopped.", "O pedido demorou demais e foi interrompido.");
}
