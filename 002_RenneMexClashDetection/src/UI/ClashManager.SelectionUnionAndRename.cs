/*
 * Collects the distinct model items on each side of many clash results and groups, and renames the
 * ACC issue linked to one clash. ClashSelectionUnion is fed one clash at a time through Add, and
 * Build then copies the accumulated items into two new ModelItemCollections.
 * RenameLinkedIssueAsync runs one rename at a time behind _linkedRenameGate. It finds the clash by
 * test and clash GUID, reads the issue id from the clash's comments, authenticates, and then
 * updates the issue title.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using RenneMex.Clash_Detection.Add_ons;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Clash_Detection.Issue_Classes;
using RenneMex.Clash_Detection.Support_Classes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Application = Autodesk.Navisworks.Api.Application;
using ClashResult = Autodesk.Navisworks.Api.Clash.ClashResult;
using ClashResultGroup = Autodesk.Navisworks.Api.Clash.ClashResultGroup;

namespace RenneMex.Clash_Detection.UI
{
    public partial class ClashManager : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Unions the two selections of many clashes.
        /// Identical content to `collection.AddRange(...)`: first-seen order,
        /// default equality.
        /// </summary>
        private sealed partial class ClashSelectionUnion
        {
            /// <summary>
            /// Each side keeps its own set, so an item found on both sides ends up in both lists.
            /// The set is for fast duplicate checks, and the list keeps the order in which items
            /// were first seen.
            /// </summary>
            private readonly HashSet<ModelItem> _seen1 = new HashSet<ModelItem>();
            private readonly HashSet<ModelItem> _seen2 = new HashSet<ModelItem>();
            private readonly List<ModelItem> _items1 = new List<ModelItem>();
            private readonly List<ModelItem> _items2 = new List<ModelItem>();

            public void Add(SavedItem clash)
            {
                // Saved items that are neither a ClashResult nor a ClashResultGroup are ignored
                // without error.
                if (clash is ClashResult r)
                {
                    Add(r.Selection1, _seen1, _items1);
                    Add(r.Selection2, _seen2, _items2);
                }
                else if (clash is ClashResultGroup g)
                {
                    Add(g.Selection1, _seen1, _items1);
                    Add(g.Selection2, _seen2, _items2);
                }
            }

            private static void Add(ModelItemCollection selection, HashSet<ModelItem> seen, List<ModelItem> into)
            {
                foreach (ModelItem item in selection)
                {
                    // HashSet.Add returns false for an item already seen, so only its first
                    // appearance is listed. For example, selections [x, y] then [y, z] produce [x,
                    // y, z].
                    if (seen.Add(item))
                    {
                        into.Add(item);
                    }
                }
            }

            /// <summary>
            /// BuildMs times only this copy into new collections, not the earlier Add calls.
            /// </summary>
            public (ModelItemCollection A, ModelItemCollection B) Build()
            {
                var sw = Stopwatch.StartNew();
                ModelItemCollection a = new ModelItemCollection();
                ModelItemCollection b = new ModelItemCollection();
                a.AddRange(_items1);
                b.AddRange(_items2);
                BuildMs = sw.ElapsedMilliseconds;
                return (a, b);
            }
        }

        // Serialize on _linkedRenameGate and re-validate the clash link after the wait:
        // the clash may have been removed or unlinked while waiting.
        private async Task RenameLinkedIssueAsync(Guid testGuid, Guid clashGuid, string title)
        {
            // The document and file name are captured before the wait, so a document switch or
            // reopen during the wait can be detected afterwards.
            Document document = Application.MainDocument;
            string fileName = document?.FileName;
            await _linkedRenameGate.WaitAsync();
            try
            {
                if (_disposed || (object)document != (object)Application.MainDocument || document?.FileName != fileName)
                {
                    return;
                }

                ClashTest test = GroupingFunctions.GetClashTests(document.GetClash().TestsData).Keys.FirstOrDefault(t => t.Guid == testGuid);
                SavedItem clash = test == null ? null : GroupingFunctions.EnumerateClashItems(test).FirstOrDefault(c => c.Guid == clashGuid);
                // Only the first comment starting with "EZ_Issues/" is used. "EZ_Issues/abc"
                // splits to ["EZ_Issues", "abc"], giving "abc", while "EZ_Issues/" gives an empty
                // id and stops below.
                string issueId = clash?.Comments.Cast<Comment>()
                    .FirstOrDefault(c => c.Body.StartsWith("EZ_Issues/", StringComparison.Ordinal))
                    ?.Body.Split('/')[1];
                if (string.IsNullOrEmpty(issueId))
                {
                    return;
                }

                await AccSyncService.AuthenticateAsync();
                // Authentication awaits, so the document checks repeat here, and a projectId is
                // also required.
                if (_disposed || (object)document != (object)Application.MainDocument || document?.FileName != fileName || string.IsNullOrEmpty(projectId))
                {
                    return;
                }

                // The title is passed through IssueWritePolicy.Trim with a limit of 100.
                bool updated = await new IssueService(accessToken).UpdateIssueAsyncMembs(accountId, projectId, null, issueId, null, IssueWritePolicy.Trim(title, 100), null, null, null, null, null);
                if (!updated)
                {
                    // This exception is caught below and reported to the user as a toast.
                    throw new InvalidOperationException("The linked ACC issue no longer exists. Refresh issues.");
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
                Toast.Show(RootGrid, "Could not save the linked issue name. " + ex.GetBaseException().Message);
            }
            finally
            {
                // Releasing in finally frees the gate on every path, including early returns and
                // errors.
                _linkedRenameGate.Release();
            }
        }
    }
}
