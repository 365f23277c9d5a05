using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using RenneMex.Clash_Detection.Support_Classes;

namespace RenneMex.Clash_Detection.Function_Classes
{
    /// <summary>How clash results are put into groups. The values are stored as ints in the settings.</summary>
    public enum GroupingMode
    {
        None = 0,
        Level = 1,
        GridIntersection = 2,
        Proximity = 3
    }

    /// <summary>A clash test as the grouping dialog lists it.</summary>
    public class CustomClashTest
    {
        public CustomClashTest(ClashTest clashTest) { ClashTest = clashTest; }
        public ClashTest ClashTest { get; }
        public override string ToString() => ClashTest.DisplayName;
    }

    public static class GroupingFunctions
    {
        /// <summary>Every clash test of the document, with the folder that holds it.</summary>
        public static Dictionary<ClashTest, GroupItem> GetClashTests(DocumentClashTests tests)
        {
            var found = new Dictionary<ClashTest, GroupItem>();
            Collect(tests.Value.TestsRoot, found);
            return found;
        }

        private static void Collect(GroupItem folder, Dictionary<ClashTest, GroupItem> found)
        {
            foreach (SavedItem item in folder.Children)
            {
                if (item is ClashTest test) found[test] = folder;
                else if (item is GroupItem group) Collect(group, found);
            }
        }

        /// <summary>The groups and results of a test, each group followed by its results.</summary>
        public static IEnumerable<SavedItem> EnumerateClashItems(ClashTest test)
        {
            foreach (SavedItem item in test.Children)
            {
                yield return item;
                if (item is ClashResultGroup group)
                    foreach (SavedItem child in group.Children) yield return child;
            }
        }

        /// <summary>
        /// Puts the test's results into groups named "key [n]", numbered on from existingGroupCount. With
        /// keepExistingGroups only the ungrouped results are grouped; otherwise every group is undone first.
        /// A second mode splits each group of the first.
        /// </summary>
        public static void GroupClashes(ClashTest clashTest, GroupingMode by, GroupingMode then, bool keepExistingGroups,
            double proximity, int existingGroupCount)
        {
            DocumentClashTests data = Application.MainDocument.GetClash().TestsData;
            var copy = (ClashTest)clashTest.CreateCopy();
            List<SavedItem> kept = keepExistingGroups ? copy.Children.OfType<ClashResultGroup>().Cast<SavedItem>().ToList() : new List<SavedItem>();
            List<ClashResult> results = keepExistingGroups
                ? copy.Children.OfType<ClashResult>().ToList()
                : copy.Children.SelectMany(c => c is ClashResultGroup g ? g.Children.OfType<ClashResult>() : new[] { c as ClashResult }).Where(r => r != null).ToList();

            IEnumerable<(string Key, List<ClashResult> Results)> groups = Split(results, by, proximity);
            if (then != GroupingMode.None)
                groups = groups.SelectMany(g => Split(g.Results, then, proximity).Select(s => (g.Key + " / " + s.Key, s.Results))).ToList();

            copy.Children.Clear();
            foreach (SavedItem item in kept) copy.Children.Add(item);
            int number = existingGroupCount;
            foreach (var (key, members) in groups)
            {
                var group = new ClashResultGroup { DisplayName = key + " [" + (++number) + "]" };
                foreach (ClashResult result in members) group.Children.Add(result);
                group.Status = members.Min(r => r.Status);
                group.AssignedTo = members.Select(r => r.AssignedTo).Distinct().Count() == 1 ? members[0].AssignedTo : "";
                copy.Children.Add(group);
            }
            ReplaceTest(data, clashTest, copy, "Group clashes");
        }

        /// <summary>Moves every result out of its group, and removes the groups.</summary>
        public static void UnGroupClashes(ClashTest clashTest)
        {
            DocumentClashTests data = Application.MainDocument.GetClash().TestsData;
            var copy = (ClashTest)clashTest.CreateCopy();
            List<SavedItem> flat = copy.Children.SelectMany(c => c is ClashResultGroup g ? g.Children.Cast<SavedItem>() : new[] { c }).ToList();
            copy.Children.Clear();
            foreach (SavedItem item in flat) copy.Children.Add(item);
            ReplaceTest(data, clashTest, copy, "Ungroup clashes");
        }

        private static void ReplaceTest(DocumentClashTests data, ClashTest original, ClashTest copy, string name)
        {
            GroupItem parent = GetClashTests(data)[original];
            using (Transaction transaction = Application.MainDocument.BeginTransaction(name))
            {
                data.TestsReplaceWithCopy(parent, parent.Children.IndexOf(original), copy);
                transaction.Commit();
            }
        }

        private static List<(string Key, List<ClashResult> Results)> Split(List<ClashResult> results, GroupingMode mode, double proximity)
        {
            if (mode == GroupingMode.Proximity)
            {
                var points = results.Select(r => new Vec3(r.Center.X, r.Center.Y, r.Center.Z)).ToList();
                return ProximityGrouping.Group(points, proximity)
                    .Select((indexes, i) => ("Proximity " + (i + 1), indexes.Select(n => results[n]).ToList())).ToList();
            }
            return results.GroupBy(KeyFor(mode)).Select(g => (g.Key, g.ToList())).ToList();
        }

        private static Func<ClashResult, string> KeyFor(GroupingMode mode)
        {
            GridSystem grid = Application.MainDocument.Grids.ActiveSystem;
            switch (mode)
            {
                case GroupingMode.Level:
                    // The levels as the pane reads them; the highest level at or below the clash; a clash below every
                    // level takes the lowest.
                    var levels = ClashDatabaseService.LoadLevelsOrGridLevels().ToList();
                    return result => ClashGeometry.GetLevel(result.Center.Z, levels) is string level && level.Length > 0 ? level : "No level";
                case GroupingMode.GridIntersection:
                    return result => grid.ClosestIntersection(result.Center)?.DisplayName ?? "No grid";
                default:
                    return result => "Clashes";
            }
        }
    }
}
