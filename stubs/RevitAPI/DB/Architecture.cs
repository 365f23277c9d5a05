// Stand-in for the Revit API: rooms (Autodesk.Revit.DB.Architecture).
namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
    }
}

namespace Autodesk.Revit.DB
{
    public abstract class SpatialElement : Element
    {
    }
}
