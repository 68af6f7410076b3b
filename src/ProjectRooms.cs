/*
 * Keeps a manual grouping of session ids into named rooms and saves it as rooms.json in the
 * project folder. Load normalizes what it reads: missing lists become empty, rooms with blank
 * names are dropped, and read or parse errors are logged and yield an empty set. Assign moves a
 * session into the room that Ensure finds or creates.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace CyteVan;

/// <summary>
/// O quarto reúne sessões de forma manual; cada sessão pertence a, no máximo, um quarto.
/// </summary>
internal sealed class ProjectRooms
{
    public string Mode { get; set; }
    /// <summary>The mode saved when the project keeps one space for all its views.</summary>
    internal const string Single = "single";
    /// <summary>
    /// Compares with the multi-room mode value from RevitRoomDetector using ordinary string
    /// equality.
    /// </summary>
    internal bool Multi => Mode==RevitRoomDetector.Multi;

    static string PathOf(string root,string key) => System.IO.Path.Combine(GeminiProjectStore.Folder(root,key),"rooms.json");

    internal static ProjectRooms Load(string root,string key)
    {
        try
        {
            string path=PathOf(root,key); if (!File.Exists(path)) return new ProjectRooms();
            // Case-insensitive so property names match whatever casing the file uses.
            var result=JsonSerializer.Deserialize<ProjectRooms>(File.ReadAllText(path),new JsonSerializerOptions{PropertyNameCaseInsensitive=true})??new ProjectRooms();
            result.Rooms ??= [];
            foreach (var room in result.Rooms) room.Roots ??= [];
            // Runs after the null fixes, so every remaining room has a usable name and a non-null
            // Roots list.
            result.Rooms.RemoveAll(room=>string.IsNullOrWhiteSpace(room.Name));
            return result;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        { Log.Info("Rooms.Load FALHOU: "+ex.Message); return new ProjectRooms(); }
    }

    internal void Save(string root,string key) => GeminiSessionStore.WriteJson(PathOf(root,key),this);

    internal Room? RoomOf(string sessionId)
        => Rooms.FirstOrDefault(room=>room.Roots.Contains(sessionId, StringComparer.Ordinal));

    internal Room Ensure(string name)
    {
        name=name.Trim();
        // Matches the trimmed name without regard to case, so " Sala " finds an existing "sala",
        // and the first spelling saved is kept.
        var existing=Rooms.FirstOrDefault(r=>string.Equals(r.Name,name,StringComparison.CurrentCultureIgnoreCase));
        if (existing!=null) return existing;
        existing=new Room{Name=name}; Rooms.Add(existing); return existing;
    }

    internal void Assign(string sessionId,string name)
    {
        // uma sessão pertence a, no máximo, um quarto: remove-a de qualquer outro antes de adicionar
        foreach (var room in Rooms) room.Roots.RemoveAll(id=>id==sessionId);
        Ensure(name).Roots.Add(sessionId);
    }

    internal sealed class Room { public string Name { get; set; }=""; public List<string> Roots { get; set; }=[]; }
    public List<Room> Rooms { get; set; } = [];
}
