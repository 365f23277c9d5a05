/*
 * Packs clash, test and view GUIDs into one slash-separated string and reads them back, with
 * missing or unreadable parts parsed as Guid.Empty.
 */
using System;

namespace RenneMex.Clash_Detection.Support_Classes
{
    public static class IssueViewReference
    {
        public static string Serialize(Guid clash, Guid test, Guid view)
        {
            // Empty clash and test GUIDs become empty segments, which Parse reads back as
            // Guid.Empty.
            var c = clash == Guid.Empty ? "" : clash.ToString();
            var t = test == Guid.Empty ? "" : test.ToString();
            return c + "/" + t + "/" + view;
        }

        public static (Guid Clash, Guid Test, Guid View) Parse(string description)
        {
            var parts = (description ?? "").Split('/');
            Guid Read(int index) => parts.Length > index && Guid.TryParse(parts[index], out var value)
                ? value : Guid.Empty;
            return (Read(0), Read(1), Read(2));
        }
    }
}
