// Stand-in for the clash part of the Navisworks API (Autodesk.Navisworks.Api.Clash): the document's
// clash tests, their results and groups, and the Tests* edits. A test run here finds the pairs of
// items of its two selections whose bounding boxes come within the test's tolerance.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api.Clash
{
    public enum ClashTestType { Hard, HardConservative, Clearance, Duplicate, Custom }
    public enum ClashTestStatus { New, Old, Partial, Ok }
    public enum ClashResultStatus { New, Active, Reviewed, Approved, Resolved }
    [Flags] public enum PrimitiveTypes { None = 0, Triangles = 1, Lines = 2, Points = 4, Snappoints = 8, Text = 16 }

    public class ClashSelection
    {
        public Selection Selection { get; set; } = new Selection();
        public PrimitiveTypes PrimitiveTypes { get; set; } = PrimitiveTypes.Triangles;
        public bool SelfIntersect { get; set; }
        internal ClashSelection Copy() => new ClashSelection { Selection = Selection.Copy(), PrimitiveTypes = PrimitiveTypes, SelfIntersect = SelfIntersect };
    }

    /// <summary>What a clash result and a group of results share.</summary>
    public interface IClashResult
    {
        Guid Guid { get; }
        string DisplayName { get; }
        ClashResultStatus Status { get; }
        string AssignedTo { get; }
        string ApprovedBy { get; }
        DateTime? CreatedTime { get; }
        DateTime? ApprovedTime { get; }
        Point3D Center { get; }
        double Distance { get; }
        string Description { get; }
        CommentCollection Comments { get; }
        BoundingBox3D BoundingBox { get; }
        ModelItemCollection Selection1 { get; }
        ModelItemCollection Selection2 { get; }
        bool IsGroup { get; }
    }

    internal interface IEditableResult
    {
        ClashResultStatus Status { set; }
        string AssignedTo { set; }
        string ApprovedBy { set; }
        DateTime? ApprovedTime { set; }
    }

    public class ClashTest : GroupItem
    {
        public ClashTest() { Guid = Guid.NewGuid(); SelectionA = new ClashSelection(); SelectionB = new ClashSelection(); }
        public ClashTestType TestType { get; set; }
        public ClashTestStatus Status { get; set; }
        public double Tolerance { get; set; }
        public bool MergeComposites { get; set; }
        public string CustomTestName { get; set; } = string.Empty;
        public ClashSelection SelectionA { get; set; }
        public ClashSelection SelectionB { get; set; }
        public DateTime? LastRun { get; set; }
        /// <summary>Who new results are assigned to.</summary>
        public string DefaultAssignee { get; set; } = string.Empty;

        public override SavedItem CreateCopy()
        {
            ClashTest copy = CopyChildren(new ClashTest());
            copy.TestType = TestType; copy.Status = Status; copy.Tolerance = Tolerance; copy.MergeComposites = MergeComposites;
            copy.CustomTestName = CustomTestName; copy.SelectionA = SelectionA.Copy(); copy.SelectionB = SelectionB.Copy(); copy.LastRun = LastRun; copy.DefaultAssignee = DefaultAssignee;
            return copy;
        }

        public ClashTest CreateUniqueCopy()
        {
            var copy = (ClashTest)CreateCopy();
            copy.Guid = Guid.NewGuid();
            return copy;
        }
    }

    public class ClashResult : SavedItem, IClashResult, IEditableResult
    {
        public ClashResult() { Guid = Guid.NewGuid(); }
        public ClashResultStatus Status { get; set; }
        public string AssignedTo { get; set; } = string.Empty;
        public string ApprovedBy { get; set; } = string.Empty;
        public DateTime? CreatedTime { get; set; }
        public DateTime? ApprovedTime { get; set; }
        public Point3D Center { get; set; }
        public double Distance { get; set; }
        public string Description { get; set; } = string.Empty;
        public BoundingBox3D BoundingBox { get; set; }
        /// <summary>The box the clash view frames: both items' boxes.</summary>
        public BoundingBox3D ViewBounds => Item1?.BoundingBox() is BoundingBox3D a ? (Item2?.BoundingBox() is BoundingBox3D b ? a.Extend(b) : a) : BoundingBox;
        public ModelItem Item1 { get; set; }
        public ModelItem Item2 { get; set; }
        public ModelItemCollection Selection1 => Item1 == null ? new ModelItemCollection() : new ModelItemCollection { Item1 };
        public ModelItemCollection Selection2 => Item2 == null ? new ModelItemCollection() : new ModelItemCollection { Item2 };

        public override SavedItem CreateCopy() => new ClashResult
        {
            DisplayName = DisplayName, Guid = Guid, Status = Status, AssignedTo = AssignedTo, ApprovedBy = ApprovedBy,
            CreatedTime = CreatedTime, ApprovedTime = ApprovedTime, Center = Center, Distance = Distance, Description = Description,
            Comments = Comments.Copy(), BoundingBox = BoundingBox, Item1 = Item1, Item2 = Item2,
        };
    }

    public class ClashResultGroup : GroupItem, IClashResult, IEditableResult
    {
        public ClashResultGroup() { Guid = Guid.NewGuid(); }
        public ClashResultStatus Status { get; set; }
        public string AssignedTo { get; set; } = string.Empty;
        public string ApprovedBy { get; set; } = string.Empty;
        public DateTime? CreatedTime => Results.Select(r => r.CreatedTime).Where(t => t != null).DefaultIfEmpty().Min();
        public DateTime? ApprovedTime { get; set; }
        public Point3D Center => BoundingBox?.Center;
        public double Distance => Results.Select(r => r.Distance).DefaultIfEmpty().Min();
        public string Description { get; set; } = string.Empty;
        public BoundingBox3D BoundingBox => Results.Select(r => r.BoundingBox).Where(b => b != null).Aggregate((BoundingBox3D)null, (a, b) => a == null ? b : a.Extend(b));
        public ModelItemCollection Selection1 { get { var c = new ModelItemCollection(); c.AddRange(Results.SelectMany(r => r.Selection1).Distinct()); return c; } }
        public ModelItemCollection Selection2 { get { var c = new ModelItemCollection(); c.AddRange(Results.SelectMany(r => r.Selection2).Distinct()); return c; } }
        private IEnumerable<ClashResult> Results => Children.OfType<ClashResult>();
        public BoundingBox3D ViewBounds => Results.Select(r => r.ViewBounds).Where(b => b != null).Aggregate((BoundingBox3D)null, (a, b) => a == null ? b : a.Extend(b));

        public override SavedItem CreateCopy()
        {
            ClashResultGroup copy = CopyChildren(new ClashResultGroup());
            copy.Status = Status; copy.AssignedTo = AssignedTo; copy.ApprovedBy = ApprovedBy; copy.ApprovedTime = ApprovedTime;
            copy.Description = Description; copy.Comments = Comments.Copy();
            return copy;
        }
    }

    public class DocumentClash
    {
        public DocumentClashTests TestsData { get; } = new DocumentClashTests();
    }

    public static class DocumentExtensions
    {
        public static DocumentClash GetClash(this Document document) => document.Clash;
    }

    /// <summary>The clash tests of a document; every change goes through a Tests* call and raises Changed.</summary>
    /// <summary>What DocumentClashTests holds: the folder of all tests.</summary>
    public class DocumentClashTestsData
    {
        internal DocumentClashTestsData(GroupItem root) { TestsRoot = root; }
        public GroupItem TestsRoot { get; }
    }

    public class DocumentClashTests
    {
        private readonly TestsRoot _root = new TestsRoot();
        public event EventHandler<SavedItemChangedEventArgs> Changed;
        public DocumentClashTestsData Value => new DocumentClashTestsData(_root);

        /// <summary>The test, group or result with that Guid, or null.</summary>
        public SavedItem ResolveGuid(Guid guid) => _root.Find(guid);
        public SavedItemCollection Tests => _root.Children;

        private sealed class TestsRoot : GroupItem
        {
            public override SavedItem CreateCopy() => CopyChildren(new TestsRoot());
        }

        private void Raise(SavedItem item) => Changed?.Invoke(this, new SavedItemChangedEventArgs(item));

        private static void Attach(GroupItem parent, SavedItem item)
        {
            item.Parent = parent;
            if (item is GroupItem group) foreach (SavedItem child in group.Children) Attach(group, child);
        }

        public void TestsAddCopy(SavedItem item) => TestsInsertCopy(_root, _root.Children.Count, item);
        public void TestsAddCopy(SavedItem parent, SavedItem item) => TestsInsertCopy(parent, ((GroupItem)parent).Children.Count, item);

        public void TestsInsertCopy(SavedItem parentItem, int index, SavedItem item)
        {
            var parent = (GroupItem)parentItem;
            SavedItem copy = item.CreateCopy();
            Attach(parent, copy);
            parent.Children.Insert(Math.Min(index, parent.Children.Count), copy);
            Raise(copy);
        }

        public void TestsReplaceWithCopy(SavedItem parentItem, int index, SavedItem item)
        {
            var parent = (GroupItem)parentItem;
            SavedItem copy = item.CreateCopy();
            Attach(parent, copy);
            parent.Children.RemoveAt(index);
            parent.Children.Insert(index, copy);
            Raise(copy);
        }

        public void TestsEditTestFromCopy(ClashTest test, ClashTest from)
        {
            test.DisplayName = from.DisplayName; test.TestType = from.TestType; test.Status = from.Status; test.Tolerance = from.Tolerance;
            test.MergeComposites = from.MergeComposites; test.CustomTestName = from.CustomTestName;
            test.SelectionA = from.SelectionA.Copy(); test.SelectionB = from.SelectionB.Copy();
            Raise(test);
        }

        public void TestsRemove(SavedItem parentItem, SavedItem item)
        {
            var parent = (GroupItem)parentItem;
            parent.Children.Remove(item);
            Raise(parent);
        }

        public void TestsClear() { _root.Children.Clear(); Raise(_root); }

        public void TestsMove(GroupItem oldParent, int oldIndex, GroupItem newParent, int newIndex)
        {
            SavedItem item = oldParent.Children[oldIndex];
            oldParent.Children.RemoveAt(oldIndex);
            item.Parent = newParent;
            newParent.Children.Insert(Math.Min(newIndex, newParent.Children.Count), item);
            Raise(item);
        }

        public void TestsEditDisplayName(SavedItem item, string name) { item.DisplayName = name; Raise(item); }

        public void TestsEditResultStatus(IClashResult result, ClashResultStatus status) => TestsEditResultStatus(result, status, result.ApprovedBy);

        /// <summary>The status, and who approved it (kept for Approved; cleared otherwise).</summary>
        public void TestsEditResultStatus(IClashResult result, ClashResultStatus status, string approvedBy)
        {
            foreach (IEditableResult target in Targets(result))
            {
                target.Status = status;
                target.ApprovedBy = status == ClashResultStatus.Approved ? approvedBy ?? string.Empty : string.Empty;
                target.ApprovedTime = status == ClashResultStatus.Approved ? DateTime.Now : (DateTime?)null;
            }
            Raise((SavedItem)result);
        }

        public void TestsEditResultAssignedTo(IClashResult result, string assignedTo)
        {
            foreach (IEditableResult target in Targets(result)) target.AssignedTo = assignedTo ?? string.Empty;
            Raise((SavedItem)result);
        }

        public void TestsEditResultComments(IClashResult result, CommentCollection comments)
        {
            if (result is ClashResult r) r.Comments = comments.Copy();
            else ((ClashResultGroup)result).Comments = comments.Copy();
            Raise((SavedItem)result);
        }

        // An edit of a group applies to the group and to each of its results.
        private static IEnumerable<IEditableResult> Targets(IClashResult result) =>
            result is ClashResultGroup g ? new IEditableResult[] { g }.Concat(g.Children.OfType<ClashResult>()) : new[] { (IEditableResult)result };

        public void TestsClearResults(ClashTest test) { test.Children.Clear(); test.Status = ClashTestStatus.New; Raise(test); }

        public void TestsCompactTest(ClashTest test)
        {
            foreach (SavedItem item in test.Children.ToList())
            {
                if (item is ClashResult r && r.Status == ClashResultStatus.Resolved) test.Children.Remove(r);
                if (item is ClashResultGroup g)
                {
                    foreach (ClashResult gr in g.Children.OfType<ClashResult>().Where(x => x.Status == ClashResultStatus.Resolved).ToList()) g.Children.Remove(gr);
                    if (g.Children.Count == 0) test.Children.Remove(g);
                }
            }
            Raise(test);
        }

        public void TestsCompactAllTests() { foreach (ClashTest test in _root.Children.OfType<ClashTest>()) TestsCompactTest(test); }

        /// <summary>
        /// Runs the test: a pair of items of A and B (or of A with itself when self-intersecting) clashes
        /// when their boxes overlap by more than the tolerance, or in a Clearance test come closer than it.
        /// Results already there keep their status; a pair that no longer clashes is Resolved.
        /// </summary>
        public void TestsRunTest(ClashTest test)
        {
            Document document = Application.MainDocument;
            // Each resolved item is compared as one box spanning its own geometry and its
            // descendants'. Navisworks instead tests the geometry of the individual objects
            // against each other. SelfIntersect, PrimitiveTypes and MergeComposites are not read
            // here.
            List<ModelItem> a = test.SelectionA.Selection.Resolve(document).Where(i => i.BoundingBox() != null).ToList();
            List<ModelItem> b = test.SelectionB.Selection.Resolve(document).Where(i => i.BoundingBox() != null).ToList();
            var existing = test.Children.SelectMany(Flatten).ToList();
            var found = new HashSet<ClashResult>();
            int counter = existing.Count;
            foreach (ModelItem x in a)
                foreach (ModelItem y in b)
                {
                    if (x == y) continue;
                    BoundingBox3D bx = x.BoundingBox(), by = y.BoundingBox();
                    double gap = Gap(bx, by);
                    // Only Clearance is told apart here: Hard, HardConservative, Duplicate and
                    // Custom tests all take the overlap rule. In Navisworks a Duplicate test looks
                    // for matching geometry rather than overlapping boxes.
                    if (test.TestType == ClashTestType.Clearance ? gap >= test.Tolerance : gap >= -test.Tolerance) continue;
                    ClashResult result = existing.FirstOrDefault(r => (r.Item1 == x && r.Item2 == y) || (r.Item1 == y && r.Item2 == x));
                    if (result == null)
                    {
                        result = new ClashResult
                        {
                            DisplayName = "Clash" + (++counter), Item1 = x, Item2 = y, CreatedTime = DateTime.Now,
                            BoundingBox = new BoundingBox3D(
                                new Point3D(Math.Max(bx.Min.X, by.Min.X), Math.Max(bx.Min.Y, by.Min.Y), Math.Max(bx.Min.Z, by.Min.Z)),
                                new Point3D(Math.Min(bx.Max.X, by.Max.X), Math.Min(bx.Max.Y, by.Max.Y), Math.Min(bx.Max.Z, by.Max.Z))),
                        };
                        result.Center = new Point3D((result.BoundingBox.Min.X + result.BoundingBox.Max.X) / 2,
                            (result.BoundingBox.Min.Y + result.BoundingBox.Max.Y) / 2, (result.BoundingBox.Min.Z + result.BoundingBox.Max.Z) / 2);
                        result.Parent = test;
                        test.Children.Add(result);
                    }
                    else if (result.Status == ClashResultStatus.Resolved) result.Status = ClashResultStatus.New;
                    else if (result.Status == ClashResultStatus.New) result.Status = ClashResultStatus.Active;
                    result.Distance = -Math.Max(0, -gap);
                    found.Add(result);
                }
            foreach (ClashResult old in existing.Where(r => !found.Contains(r))) old.Status = ClashResultStatus.Resolved;
            test.Status = ClashTestStatus.Ok;
            test.LastRun = DateTime.Now;
            Raise(test);
        }

        private static IEnumerable<ClashResult> Flatten(SavedItem item) =>
            item is ClashResult r ? new[] { r } : item is GroupItem g ? g.Children.SelectMany(Flatten) : Enumerable.Empty<ClashResult>();

        // The largest separation along an axis; negative when the boxes overlap.
        private static double Gap(BoundingBox3D a, BoundingBox3D b) => new[]
        {
            Math.Max(a.Min.X - b.Max.X, b.Min.X - a.Max.X),
            Math.Max(a.Min.Y - b.Max.Y, b.Min.Y - a.Max.Y),
            Math.Max(a.Min.Z - b.Max.Z, b.Min.Z - a.Max.Z),
        }.Max();
    }
}
