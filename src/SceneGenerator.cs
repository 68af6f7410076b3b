namespace CyteVan;

/// <summary>
/// Pieces of the scene lines that SceneSpecificationNotes.ForScene adds for the garage car: the
/// interior line, and the joins and closing phrase of the exterior compositions.
/// </summary>
internal static class SceneGenerator
{
    /// <summary>Added to interior scenes when the horizon style puts a car in the garage.</summary>
    internal const string GarageCarLine = "Carro na garagem: visível só onde a vista alcança a garagem";

    /// <summary>Joins the parts of a composition line.</summary>
    internal const string Conj = ", ";

    /// <summary>Comes before the closing phrase.</summary>
    internal const string Conj2 = "; ";

    /// <summary>The facade composition after its code.</summary>
    internal const string ConjEPE = ", carro estacionado em frente à fachada";

    /// <summary>Closes every composition line.</summary>
    internal const string CarAbientado = "carro ambientado na cena, com luz e sombras coerentes";
}
