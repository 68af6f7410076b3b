// Stand-ins for more of the add-in's hidden-string holders, which are not part of the source:
// classes with scrambled names whose members, with scrambled short names such as Im() or BX(),
// each return one hidden text (GeminiApiWindow.Startup.cs calls them through `using akx;`). Like
// akx.bhk, each method returns a placeholder, its own name, in place of the hidden text; nothing
// here decodes anything.
namespace akx;

public static class rubyString
{
    public static string Es() => nameof(Es);
    public static string Im() => nameof(Im);
}

public static class modelIdCacheInterval
{
    public static string BX() => nameof(BX);
    public static string Ky() => nameof(Ky);
}

public static class baseMaterialEntryMode
{
    public static string FO() => nameof(FO);
}

public static class derivativePrimitive
{
    public static string Lp() => nameof(Lp);
}

public static class emptyLong
{
    public static string FB() => nameof(FB);
}

public static class tabInfo
{
    public static string zl() => nameof(zl);
}

// Three more scrambled names that the window's constructor calls in its rooms pass. Their hidden
// code is not part of the source either: each stand-in gives its placeholder (its own name) or
// nothing, so the pass finds no room to capture and ends.
public static class markupString
{
    public static string Ay<TEntry, TRoom>(TEntry entry, string room, int index, IReadOnlyList<TRoom> rooms) => null;
}

public static class repItemsItems
{
    public static TEntry If<TMode, TEntry>(string key, string view, TMode mode, string kind,
        IReadOnlyDictionary<string, TEntry> history) where TEntry : class => null;
}

public static class taskInfo
{
    public static string background => nameof(background);
}
