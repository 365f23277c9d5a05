// Stand-in for the Navisworks COM API and its bridge: the state of the active document, user-defined
// property tabs, and saved views and their folders (the same saved viewpoints the .NET API shows).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace Autodesk.Navisworks.Api.ComApi
{
    public static class ComApiBridge
    {
        private static readonly ConditionalWeakTable<Document, InwOpState3> States = new ConditionalWeakTable<Document, InwOpState3>();

        /// <summary>The COM state of the active document.</summary>
        public static InwOpState3 State =>
            Application.ActiveDocument == null ? null : States.GetValue(Application.ActiveDocument, d => new InwOpState3(d));

        public static InwOaPath ToInwOaPath(ModelItem item) => new InwOaPath(item);
    }
}

namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    public enum nwEObjectType { eObjectType_nwOaProp = 0, eObjectType_nwOaProperty = 0, eObjectType_nwOaPropertyVec, eObjectType_nwOpFolderView, eObjectType_nwOpView }

    public class InwOpState
    {
        internal InwOpState(Document document) { Document = document; }
        internal Document Document { get; }

        public object ObjectFactory(nwEObjectType type, object iid = null, object clsid = null)
        {
            switch (type)
            {
                case nwEObjectType.eObjectType_nwOaProperty: return new InwOaProperty();
                case nwEObjectType.eObjectType_nwOaPropertyVec: return new InwOaPropertyVec();
                case nwEObjectType.eObjectType_nwOpFolderView: return new InwOpFolderView(new FolderItem());
                default: return new InwOpView(new SavedViewpoint());
            }
        }

        public InwSavedViewsColl SavedViews() => new InwSavedViewsColl(Document.SavedViewpoints.RootItem);

        /// <summary>What the view shows now: the hidden items and the temporary colours and transparencies.</summary>
        public InwOpAnonView CurrentView => new InwOpAnonView(Document.Models.Appearance.Copy());

        /// <summary>
        /// Runs an export plugin. The image export (lcodpimage) writes a blank image of the size asked for: the
        /// stand-in has no renderer.
        /// </summary>
        public nwEExportStatus DriveIOPlugin(string plugin, string path, InwOaPropertyVec options)
        {
            // Only the image plugin is handled in this stub, and any other plugin name returns
            // nwEXPORT_FAILED without running anything; Navisworks drives whichever export plugin
            // is named.
            if (plugin != "lcodpimage") return nwEExportStatus.nwEXPORT_FAILED;
            int Option(string name, int fallback) => options?.Properties().Items.FirstOrDefault(p => p.name == name) is InwOaProperty p ? Convert.ToInt32(p.value) : fallback;
            int width = Option("export.image.width", 640), height = Option("export.image.height", 480);
            int stride = (width * 3 + 3) & ~3;
            using (var writer = new System.IO.BinaryWriter(System.IO.File.Create(path)))
            {
                writer.Write((byte)'B'); writer.Write((byte)'M'); writer.Write(54 + stride * height); writer.Write(0); writer.Write(54);
                writer.Write(40); writer.Write(width); writer.Write(height); writer.Write((short)1); writer.Write((short)24);
                writer.Write(0); writer.Write(stride * height); writer.Write(2835); writer.Write(2835); writer.Write(0); writer.Write(0);
                writer.Write(Enumerable.Repeat((byte)255, stride * height).ToArray());
            }
            return nwEExportStatus.nwEXPORT_OK;
        }

        /// <summary>Resets the permanent overrides (the stand-in keeps only temporary ones).</summary>
        public void OverrideResetAll() { }
    }

    public class InwOpState3 : InwOpState
    {
        internal InwOpState3(Document document) : base(document) { }
        /// <summary>
        /// BeginEdit and EndEdit do nothing in this stub; in Navisworks they bracket the changes
        /// made between them as one named edit that a single undo reverses.
        /// </summary>
        public void BeginEdit(string name) { }
        public void EndEdit() { }
        public object GetGUIPropertyNode(InwOaPath path, bool includeUserDefined) => new InwGUIPropertyNode2(path.Item);
    }

    public class InwOaPath
    {
        internal InwOaPath(ModelItem item) { Item = item; }
        internal ModelItem Item { get; }

        /// <summary>The item's geometry pieces: one for each item at or below it that has geometry.</summary>
        public IEnumerable Fragments() => Item.DescendantsAndSelf.Where(i => i.Geometry != null).Select(i => new InwOaFragment3(i.Geometry)).ToList();
    }

    public enum nwEVertexProperty { eNORMAL = 1, eCOLOR = 2, eTEX_COORD = 4 }

    public enum nwEExportStatus { nwEXPORT_OK, nwEXPORT_FAILED, nwEXPORT_CANCELLED }

    public class InwSimpleVertex
    {
        /// <summary>
        /// Here coord is a plain zero-based float array; Navisworks hands back a COM array indexed
        /// from 1, so code that reads it from index 0 works only against this stub.
        /// </summary>
        internal InwSimpleVertex(double x, double y, double z) { coord = new float[] { (float)x, (float)y, (float)z }; }
        /// <summary>The position, as the COM array of three numbers.</summary>
        public object coord { get; }
    }

    /// <summary>Receives the primitives of a fragment.</summary>
    public interface InwSimplePrimitivesCB
    {
        void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3);
        void Line(InwSimpleVertex v1, InwSimpleVertex v2);
        void Point(InwSimpleVertex v1);
        void SnapPoint(InwSimpleVertex v1);
    }

    public class InwLTransform3f3
    {
        internal InwLTransform3f3(double[] matrix) { Matrix = matrix; }
        /// <summary>Sixteen numbers, column by column, the translation at 12 to 14.</summary>
        public object Matrix { get; }
    }

    /// <summary>A piece of geometry: the stand-in's items are boxes, given in local coordinates about their centre.</summary>
    public class InwOaFragment3
    {
        private readonly BoundingBox3D _box;
        internal InwOaFragment3(BoundingBox3D box) { _box = box; }

        public object GetLocalToWorldMatrix()
        {
            Point3D c = _box.Center;
            // In this stub the matrix is only a translation to the box centre, with no rotation or
            // scale; a Navisworks fragment's matrix can carry both.
            return new InwLTransform3f3(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, c.X, c.Y, c.Z, 1 });
        }

        /// <summary>The box's twelve triangles, two to a face.</summary>
        public void GenerateSimplePrimitives(nwEVertexProperty properties, InwSimplePrimitivesCB callback)
        {
            // The properties flags are ignored in this stub: each vertex carries only its
            // position, never the normal, colour or texture coordinate that Navisworks adds when
            // those flags ask for them.
            Vector3D h = _box.Size.Multiply(0.5);
            InwSimpleVertex V(int i) => new InwSimpleVertex((i & 1) == 0 ? -h.X : h.X, (i & 2) == 0 ? -h.Y : h.Y, (i & 4) == 0 ? -h.Z : h.Z);
            int[][] faces = { new[] { 0, 1, 3, 2 }, new[] { 4, 6, 7, 5 }, new[] { 0, 4, 5, 1 }, new[] { 2, 3, 7, 6 }, new[] { 0, 2, 6, 4 }, new[] { 1, 5, 7, 3 } };
            foreach (int[] f in faces)
            {
                callback.Triangle(V(f[0]), V(f[1]), V(f[2]));
                callback.Triangle(V(f[0]), V(f[2]), V(f[3]));
            }
        }
    }

    public class InwOaProperty
    {
        public string name { get; set; }
        public string UserName { get; set; }
        public object value { get; set; }
    }

    public class InwOaPropertyColl : IEnumerable
    {
        private readonly List<InwOaProperty> _items = new List<InwOaProperty>();
        public int Count => _items.Count;
        public void Add(InwOaProperty property) => _items.Add(property);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
        internal IEnumerable<InwOaProperty> Items => _items;
    }

    public class InwOaPropertyVec
    {
        private readonly InwOaPropertyColl _properties = new InwOaPropertyColl();
        public InwOaPropertyColl Properties() => _properties;
    }

    /// <summary>One property tab of an item.</summary>
    public class InwGUIAttribute2
    {
        private readonly PropertyCategory _category;
        internal InwGUIAttribute2(PropertyCategory category) { _category = category; }
        public bool UserDefined => _category.UserDefined;
        public string ClassUserName => _category.DisplayName;
        public string ClassName => _category.Name;
        public string name => _category.Name;

        public InwOaPropertyColl Properties()
        {
            var properties = new InwOaPropertyColl();
            foreach (DataProperty p in _category.Properties)
                properties.Add(new InwOaProperty { name = p.Name, UserName = p.DisplayName, value = p.Value?.ToDisplayString() });
            return properties;
        }
    }

    /// <summary>An item's property tabs; user-defined tabs are numbered from 1 in their order.</summary>
    public class InwGUIPropertyNode2
    {
        private readonly ModelItem _item;
        internal InwGUIPropertyNode2(ModelItem item) { _item = item; }

        public IEnumerable GUIAttributes() => _item.PropertyCategories.Select(c => new InwGUIAttribute2(c)).ToList();

        /// <summary>Index 0 adds a tab; 1..n replaces that user-defined tab with the properties given.</summary>
        public void SetUserDefined(int index, string userName, string internalName, InwOaPropertyVec properties)
        {
            var tab = new PropertyCategory(new NamedConstant(internalName, userName)) { UserDefined = true };
            foreach (InwOaProperty p in properties.Properties().Items)
                tab.Properties.Add(new DataProperty(new NamedConstant(p.name, p.UserName), VariantData.FromDisplayString(Convert.ToString(p.value))));
            List<PropertyCategory> all = _item.PropertyCategories.Items;
            if (index == 0) all.Add(tab);
            else all[all.IndexOf(UserTab(index))] = tab;
        }

        public void RemoveUserDefined(int index) => _item.PropertyCategories.Items.Remove(UserTab(index));

        private PropertyCategory UserTab(int index) =>
            _item.PropertyCategories.Items.Where(c => c.UserDefined).ElementAtOrDefault(index - 1)
            ?? throw new ArgumentOutOfRangeException(nameof(index), "No user-defined tab " + index + ".");
    }

    /// <summary>The saved views of a folder (1-based for Replace), folders and views alike.</summary>
    public class InwSavedViewsColl : IEnumerable
    {
        private readonly GroupItem _folder;
        internal InwSavedViewsColl(GroupItem folder) { _folder = folder; }

        public int Count => _folder.Children.Count;

        public void Add(object item)
        {
            SavedItem saved = Saved(item);
            saved.Parent = _folder;
            _folder.Children.Add(saved);
        }

        public void Replace(int index, object item)
        {
            SavedItem saved = Saved(item);
            saved.Parent = _folder;
            _folder.Children.Set(index - 1, saved);
        }

        private static SavedItem Saved(object item) => item is InwOpFolderView f ? (SavedItem)f.Folder : ((InwOpView)item).Viewpoint;

        public IEnumerator GetEnumerator() =>
            _folder.Children.Select(c => c is FolderItem f ? new InwOpFolderView(f) : c is SavedViewpoint v ? (object)new InwOpView(v) : c).ToList().GetEnumerator();
    }

    public class InwOpFolderView
    {
        internal InwOpFolderView(FolderItem folder) { Folder = folder; }
        internal FolderItem Folder { get; }
        public string name { get => Folder.DisplayName; set => Folder.DisplayName = value; }
        public InwSavedViewsColl SavedViews() => new InwSavedViewsColl(Folder);
    }

    public class InwOpView
    {
        internal InwOpView(SavedViewpoint viewpoint) { Viewpoint = viewpoint; }
        internal SavedViewpoint Viewpoint { get; }
        public string name { get => Viewpoint.DisplayName; set => Viewpoint.DisplayName = value; }
        public InwOpAnonView anonview { get => new InwOpAnonView(Viewpoint.Appearance); set => Viewpoint.Appearance = value.Appearance; }
    }

    /// <summary>A view without a name: what it hides and how it colours.</summary>
    public class InwOpAnonView
    {
        internal InwOpAnonView(ModelAppearance appearance) { Appearance = appearance; }
        internal ModelAppearance Appearance { get; }
        public InwOpAnonView Copy() => new InwOpAnonView(Appearance.Copy());
    }
}
