using Autodesk.Revit.DB;

namespace Fireproofing.Services;

/// <summary>Per-element state shown in Manage New. Current shapes are left out of the validation view entirely.</summary>
public enum ShapeState { Current, Changed, SourceDeleted, LinkNotLoaded }
