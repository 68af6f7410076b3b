/*
 * Finds the room each 3D view of a project looks into. A perspective view whose camera stands in a
 * placed room is matched exactly; any other view is matched by a room name its own name holds, and
 * that guess is marked as not accurate. Views that match no room are left out.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace CyteVan;

public static class RevitRoomDetector
{
    /// <summary>The rooms mode in which sessions are grouped by the rooms of the model, one per view.</summary>
    public const string Multi = "multi";

    /// <summary>A 3D view with the room it shows; Accurate is true when the camera stands in that room.</summary>
    public sealed record ViewRoom(long ViewId, string View, string Room, bool Accurate);

    internal static List<ViewRoom> Detect(Document document)
    {
        // Only placed rooms count; an unplaced room has no area.
        var rooms = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType().OfType<Room>().Where(r => r.Area > 0).ToList();
        var found = new List<ViewRoom>();
        foreach (var view in new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>()
                     .Where(v => !v.IsTemplate).OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            Room? room = null;
            if (view.IsPerspective)
            {
                using var pose = view.GetOrientation();
                try { room = document.GetRoomAtPoint(pose.EyePosition); } catch { }
            }
            bool accurate = room is not null;
            // The longest matching name wins, so "Suite" is not taken for a view named "Banho Suite".
            room ??= rooms.Where(r => Name(r).Length > 0 && view.Name.Contains(Name(r), StringComparison.CurrentCultureIgnoreCase))
                .OrderByDescending(r => Name(r).Length).FirstOrDefault();
            if (room is not null) found.Add(new ViewRoom(view.Id.Value, view.Name, Name(room), accurate));
        }
        return found;
    }

    /// <summary>The ROOM_NAME parameter, or the element name when it is missing.</summary>
    static string Name(Room room) => room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? room.Name;
}
