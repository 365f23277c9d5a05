using Autodesk.Revit.DB;

namespace SELTELOR.Tests.Revit;

/// <summary>Small helpers to build stand-in Revit models in tests.</summary>
internal static class RevitModel
{
    public static CurveLoop Rectangle(double x0, double y0, double x1, double y1, double z = 0) => CurveLoop.Create(new List<Curve>
    {
        Line.CreateBound(new XYZ(x0, y0, z), new XYZ(x1, y0, z)), Line.CreateBound(new XYZ(x1, y0, z), new XYZ(x1, y1, z)),
        Line.CreateBound(new XYZ(x1, y1, z), new XYZ(x0, y1, z)), Line.CreateBound(new XYZ(x0, y1, z), new XYZ(x0, y0, z))
    });

    /// <summary>Runs the change inside a committed transaction.</summary>
    public static T Change<T>(Document doc, Func<T> change)
    {
        using var t = new Transaction(doc, "Test");
        t.Start();
        T result = change();
        t.Commit();
        return result;
    }

    public static void Change(Document doc, Action change) => Change(doc, () => { change(); return 0; });

    /// <summary>Loads a family described by placeholder lines (the format the stand-in reads).</summary>
    public static FamilySymbol LoadFamily(Document doc, string name, params string[] lines)
    {
        string path = Path.Combine(TestEnvironment.Root, name + ".rfa");
        File.WriteAllLines(path, lines);
        return Change(doc, () =>
        {
            doc.LoadFamily(path, out Family family);
            var symbol = (FamilySymbol)doc.GetElement(family.GetFamilySymbolIds().First());
            symbol.Activate();
            return symbol;
        });
    }
}
