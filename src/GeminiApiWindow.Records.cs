/*
 * Declares the window's nested record types, which hold labeled photo versions and the steps of a
 * guided tour.
 */
using System;
using System.Windows;

namespace CyteVan;

/// <summary>Janela principal: monta o prompt a partir dos campos guiados, lê a
/// foto atual da vista do Revit, envia ao Gemini e mostra/salva o resultado.</summary>
public partial class GeminiApiWindow : Window, IFloorPlanHost
{
    sealed partial record AnglePhoto;

    sealed record PhotoVersion(string Label, GeminiSession Session);

    /// <summary>
    /// Target is a delegate, so the element is fetched each time it is invoked rather than fixed
    /// when the step is created.
    /// </summary>
    sealed record TourStep(Func<FrameworkElement> Target, string Title, string Text);
}
