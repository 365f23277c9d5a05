using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarriRex.Services
{
    // SetUserDefined replaces a whole user-defined tab, so the tab is rebuilt with its other
    // properties preserved.
    public class PropertyWritingService
    {
        public const string TargetCategory = "SELTELOR";
        public const string TargetProperty = "EZ-4D";

        /// <summary>
        /// Writes the value to every assign target of the current selection, keeping the tab's
        /// other properties. Returns the items that were actually written.
        /// </summary>
        public List<ModelItem> AssignToCurrentSelection(string value)
        {
            // Items are matched by the property names set here, so a change must also match the
            // tabs already written to models.
            Autodesk.Navisworks.Api.Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument
                ?? throw new InvalidOperationException("No document open.");

            List<ModelItem> rowTargets = new List<ModelItem>();
            InwOpState3 state = GetState3();
            // Keeps an item reached through two selected roots from being written twice.
            HashSet<ModelItem> seen = new HashSet<ModelItem>();
            // All writes share one edit bracket.
            state.BeginEdit("Assign EZ-4D Property");
            try
            {
                // Every selected item is expanded to its assign targets and each target is written
                // once.
                foreach (ModelItem root in doc.CurrentSelection.SelectedItems)
                    foreach (ModelItem target in CollectAssignTargets(root))
                        if (seen.Add(target) && WriteToPath(state, ComApiBridge.ToInwOaPath(target), value))
                            rowTargets.Add(target);
            }
            finally { state.EndEdit(); }
            return rowTargets;
        }

        /// <summary>
        /// Clears EZ-4D from the selected items, falling back to the nearest ancestor that carries it.
        /// Other properties of the tab stay intact. Returns the number of items cleared.
        /// </summary>
        public int ClearFromCurrentSelection()
        {
            Autodesk.Navisworks.Api.Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument
                ?? throw new InvalidOperationException("No document open.");
            InwOpState3 state = GetState3();
            HashSet<ModelItem> seen = new HashSet<ModelItem>();
            int cleared = 0;
            state.BeginEdit("Clear EZ-4D Property");
            try
            {
                foreach (ModelItem root in doc.CurrentSelection.SelectedItems)
                {
                    // When no target under the root held EZ-4D, the walk goes up the parents and
                    // clears only the nearest one that does.
                    bool clearedRoot = false;
                    foreach (ModelItem target in CollectAssignTargets(root))
                        if (seen.Add(target) && ClearItem(state, target))
                        {
                            cleared++;
                            clearedRoot = true;
                        }
                    if (!clearedRoot)
                        for (ModelItem ancestor = root; ancestor != null; ancestor = ancestor.Parent)
                            if (seen.Add(ancestor) && ClearItem(state, ancestor))
                            {
                                cleared++;
                                break;
                            }
                }
            }
            finally { state.EndEdit(); }
            return cleared;
        }

        /// <summary>
        /// Clears an item's EZ-4D inside the caller's open edit bracket, preserving the tab's other properties.
        /// </summary>
        public bool ClearItem(InwOpState3 state, ModelItem item) => ClearFromPath(state, ComApiBridge.ToInwOaPath(item));

        /// <summary>Null is never returned silently; unsupported states throw one clear error.</summary>
        public InwOpState3 GetState3()
        {
            InwOpState3 state = ComApiBridge.State;
            // Throws when the COM state does not expose InwOpState3, since the edit bracket and
            // property writes need it.
            return state ?? throw new InvalidOperationException("Navisworks state does not support InwOpState3.");
        }

        /// <summary>
        /// A collection or composite item is itself the target; any other item is replaced by the
        /// targets found among its children.
        /// </summary>
        private static IEnumerable<ModelItem> CollectAssignTargets(ModelItem item)
        {
            if (item.IsCollection || item.IsComposite)
            {
                yield return item;
                yield break;
            }

            foreach (ModelItem child in item.Children)
                foreach (ModelItem target in CollectAssignTargets(child)) yield return target;
        }

        /// <summary>
        /// Matches either the internal or the displayed name, ignoring case, so tabs written with
        /// different casing are still found.
        /// </summary>
        private static bool IsTargetProperty(InwOaProperty property) =>
            string.Equals(property.name, TargetProperty, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(property.UserName, TargetProperty, StringComparison.OrdinalIgnoreCase);

        /// <summary>Copies every property of the tab except the EZ-4D one being rewritten or removed.</summary>
        private static InwOaPropertyVec CopyOtherProperties(InwOpState3 state, InwGUIAttribute2 tab)
        {
            InwOaPropertyVec kept = (InwOaPropertyVec)state.ObjectFactory(
                nwEObjectType.eObjectType_nwOaPropertyVec, null, null);
            if (tab == null) return kept;
            foreach (InwOaProperty existing in tab.Properties())
            {
                // The EZ-4D property is skipped so a write replaces it and a clear removes it.
                if (IsTargetProperty(existing)) continue;
                InwOaProperty copy = (InwOaProperty)state.ObjectFactory(
                    nwEObjectType.eObjectType_nwOaProperty, null, null);
                copy.name = existing.name;
                copy.UserName = existing.UserName;
                copy.value = existing.value;
                kept.Properties().Add(copy);
            }
            return kept;
        }

        // Index 0 adds a new SELTELOR tab; otherwise the found tab is rewritten with its other properties kept.
        private static bool WriteToPath(InwOpState3 state, InwOaPath path, string value)
        {
            // Items without a GUI property node are skipped and not reported as written.
            if (!(state.GetGUIPropertyNode(path, true) is InwGUIPropertyNode2 node)) return false;
            (InwGUIAttribute2 tab, int index) = FindUserDefinedTab(node);
            InwOaPropertyVec kept = CopyOtherProperties(state, tab);

            InwOaProperty assigned = (InwOaProperty)state.ObjectFactory(
                nwEObjectType.eObjectType_nwOaProperty, null, null);
            assigned.name = TargetProperty;
            assigned.UserName = TargetProperty;
            assigned.value = value; // object-typed parameter: pass string, not VARIANT
            kept.Properties().Add(assigned);

            // Index 0 creates the tab; a found tab keeps its existing names.
            node.SetUserDefined(index, tab?.ClassUserName ?? TargetCategory, tab?.ClassName ?? TargetCategory, kept);
            // Keeps the COM node alive until SetUserDefined has returned.
            GC.KeepAlive(node);
            return true;
        }

        /// <summary>Removes EZ-4D from one path, preserving the tab's other properties.</summary>
        private static bool ClearFromPath(InwOpState3 state, InwOaPath path)
        {
            if (!(state.GetGUIPropertyNode(path, true) is InwGUIPropertyNode2 node)) return false;
            (InwGUIAttribute2 tab, int index) = FindUserDefinedTab(node);
            if (tab == null) return false;

            bool hasTarget = false;
            foreach (InwOaProperty existing in tab.Properties())
                if (IsTargetProperty(existing)) { hasTarget = true; break; }
            if (!hasTarget) return false;

            InwOaPropertyVec kept = CopyOtherProperties(state, tab);
            // A tab that held only EZ-4D is removed entirely rather than left empty.
            if (kept.Properties().Count == 0) node.RemoveUserDefined(index);
            else node.SetUserDefined(index, tab.ClassUserName, tab.ClassName, kept);
            GC.KeepAlive(node);
            return true;
        }

        private static (InwGUIAttribute2 Tab, int Index) FindUserDefinedTab(InwGUIPropertyNode2 node)
        {
            // Returns the first user-defined tab named SELTELOR with its 1-based index among
            // user-defined tabs, or (null, 0) when there is none.
            int idx = 0;
            foreach (InwGUIAttribute2 attribute in node.GUIAttributes())
            {
                // Only user-defined tabs count toward the index SetUserDefined and
                // RemoveUserDefined expect.
                if (!attribute.UserDefined) continue;
                idx++;
                if (string.Equals(attribute.ClassUserName, TargetCategory, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(attribute.ClassName, TargetCategory, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(attribute.name, TargetCategory, StringComparison.OrdinalIgnoreCase))
                    return (attribute, idx);
            }
            return (null, 0);
        }

        /// <summary>
        /// Assigns the value to the current selection and returns the number of items written.
        /// </summary>
        public int Process(string value) => AssignToCurrentSelection(value).Count;
    }
}
