namespace CyteVan;

/// <summary>
/// Texts of the scene specification editor in English and Portuguese; Active follows Loc.En.
/// The labels and group titles that name note lines are those of SceneSpecificationNotes, which
/// keeps its notes in Portuguese, so they read the same in both languages; the category ids are
/// the ids the window passes. Only the help texts and the editor's own items are translated.
/// </summary>
internal sealed class DiagnosticLocalization
{
    internal static DiagnosticLocalization Active => Loc.En ? English : Portuguese;

    internal static readonly DiagnosticLocalization English = new(true);
    internal static readonly DiagnosticLocalization Portuguese = new(false);

    private DiagnosticLocalization(bool en)
    {
        SpecEmpty = "";
        SpecCustom = Loc.Choose(en, "Custom", "Personalizado");
        SpecUnspecified = Loc.Choose(en, "Not specified", "Não especificado");
        Garage = SceneSpecificationNotes.AddCar;
        Custom = SceneSpecificationNotes.CustomCar;
        SpecCarNone = Loc.Choose(en, "None", "Nenhum");
        SpecLightsOff = Loc.Choose(en, "Lights off", "Luzes apagadas");
        SpecLightsOffSaved = Loc.Choose(en, "Lights off", "Luzes apagadas");
        SpecPeopleTip = Loc.Choose(en, "Who is in the scene, e.g. a couple talking by the window.", "Quem está na cena, por exemplo um casal conversando perto da janela.");
        SpecPeopleHint = Loc.Choose(en, "Describe the people in your own words.", "Descreva as pessoas com suas palavras.");
        SpecCircumstancesTip = Loc.Choose(en, "What lies around the building, e.g. a quiet street with trees.", "O que há em volta do prédio, por exemplo uma rua tranquila com árvores.");
        SpecColorChipTip = Loc.Choose(en, "Colour of the light temperature typed (e.g. 3000K).", "Cor da temperatura de luz digitada (por exemplo 3000K).");
    }

    // Values the editor shows or writes that change with the language.
    internal string SpecEmpty { get; }
    internal string SpecCustom { get; }
    internal string SpecUnspecified { get; }
    internal string Garage { get; }
    internal string Custom { get; }
    internal string SpecCarNone { get; }
    internal string SpecLightsOff { get; }
    internal string SpecLightsOffSaved { get; }
    internal string SpecPeopleTip { get; }
    internal string SpecPeopleHint { get; }
    internal string SpecCircumstancesTip { get; }
    internal string SpecColorChipTip { get; }

    // Note labels.
    internal string SpecCarSection => SceneSpecificationNotes.Car;
    internal string SpecVehicleModel => SceneSpecificationNotes.Model;
    internal string SpecCarDescription => SceneSpecificationNotes.CustomCars;
    internal string SpecPeopleDescription => SceneSpecificationNotes.CustomPeople;
    internal string SpecCircumstances => SceneSpecificationNotes.CustomSurroundings;
    internal string SpecPeopleCombo => "Pessoas";
    internal string SpecSurroundingsCombo => "Entorno";
    internal string SpecGarage => "Garagem";
    internal string SpecScene => "Vista";
    internal string SpecFurniture => "Estilo dos móveis";
    internal string SpecLighting => "Iluminação";
    internal string SpecLampPrefix => "Iluminação do teto";

    // Group titles.
    internal string SpecRoomsSection => "Ambientes";
    internal string SpecSurroundingsSection => "Entorno";
    internal string SpecGarageSection => "Garagem e veículo";
    internal string SpecVehicleGroup => "Carro";
    internal string SpecSceneSection => "Cenário";
    internal string SpecTimeOfDaySection => "Sky";
    internal string SpecWeatherSection => "Iluminação do Skybox";
    internal string SpecCameraSection => "Câmera";
    internal string SpecStyleSection => "Detalhes";
    internal string SpecLightingSection => "Iluminação";
    internal string SpecLightsSection => "Entrada de luz";
    internal string SpecWindowsSection => "Vidro";
    internal string SpecVegetationSection => "Detalhes adicionais";
    internal string SpecNeighborhoodSection => "Contexto da rua";
    internal string SpecSkySection => "Plano de fundo";
    internal string SpecFurnishingsSection => "Móveis";
    internal string SpecDecorSection => "Decoração";
    internal string SpecTextilesSection => "Cadeiras";
    internal string SpecFloorsSection => "Piso";
    internal string SpecWallsSection => "Paredes";
    internal string SpecRoomFeaturesSection => "Recursos do ambiente";
    internal string SpecLightingFeaturesSection => "Recursos de iluminação";

    // Category ids.
    internal string CategoryAll => "All";
    internal string CategoryGeneral => "General";
    internal string CategoryLighting => "Lighting";
    internal string CategoryLandscape => "Landscape";
    internal string CategorySurroundings => "Surroundings";
    internal string CategoryFurniture => "Furniture";
    internal string CategoryRooms => "Rooms";
    internal string CategoryVehicle => "Vehicle";
    internal string CategoryFacade => "Facade";
    internal string CategoryGarage => "Garage";
}
