// Stand-ins for more of the add-in's hidden-string holders, which are not part of the source:
// classes with scrambled names whose members, with scrambled short names such as Im() or BX(),
// each return one hidden text (GeminiApiWindow.6.cs calls them through `using akx;`). Like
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
