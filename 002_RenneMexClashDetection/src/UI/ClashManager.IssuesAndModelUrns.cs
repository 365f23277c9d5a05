/*
 * Drives the clash manager's issue workflows and the model lookups behind issue pins. The click
 * handlers wrap their async work in try/catch and log every failure, and several of them unhook
 * the control's listeners before editing clash data and rehook them afterwards. To find a clash
 * item's cloud lineage URN, the code first walks the item's parents, then matches the topmost
 * item's name against the live root items, and can finally scan the live tree by InstanceGuid.
 * From that URN it derives a model's units and placement for converting pin coordinates, and
 * VerifyPlacementRotation can later replace a cached placement with a rotation-transposed one.
 * Results, attempt counts and log-once flags are kept in static per-session collections that all
 * these helpers share.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Plugins;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Clash_Detection.Support_Classes;
using RenneMex.Clash_Detection.Issue_Classes;
using RenneMex.Clash_Detection.Add_ons;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Linq;
using System.Windows;
using System.IO;
using System.Runtime.InteropServices;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api.ComApi;
using System.Windows.Media;
using System.Net.Http;
using System.Text.RegularExpressions;
using UserControl = System.Windows.Controls.UserControl;
using Application = Autodesk.Navisworks.Api.Application;
using Color = Autodesk.Navisworks.Api.Color;
using MessageBox = System.Windows.MessageBox;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using Aga.Controls.Tree;
using SELTELOR.UI;
using LiveCharts.Wpf;
namespace RenneMex.Clash_Detection.UI;

public partial class ClashManager : UserControl
{
    /// <summary>
    /// Every exception is caught here because an async void method returns no Task that a caller
    /// could observe.
    /// </summary>
    private async void btn_Issues_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Does nothing while an issue sync is already running or when StartFile returns false.
            if (_issueSyncRunning || !StartFile()) return;

            var doc = Application.MainDocument;
            // The file name is read before the modal dialog opens and is passed, with the
            // document, to RequireSyncDocument after the dialog closes.
            string authoredPath = doc.FileName;

            // Selectable test rows: guid + name + clash count; all are checked when no test is selected in the list.
            var selectedTests = new HashSet<Guid>(testlistview.SelectedItems.Cast<ClashTestItem>().Select(t => t.Guid));
            // Each clash test becomes one dialog row, and Count is the test's number of direct
            // children. For example, with two tests selected in the list only those two rows start
            // checked, and with none selected every row starts checked.
            var testChoices = GroupingFunctions.GetClashTests(doc.GetClash().TestsData).Keys
                .Select(t => new SyncTestChoice
                {
                    Id = t.Guid,
                    Name = t.DisplayName,
                    Count = t.Children.Count,
                    IsSelected = selectedTests.Count == 0 || selectedTests.Contains(t.Guid)
                })
                .ToList();
            // Every selected row's Tag is cast to ClashItem, so a row with any other Tag throws
            // InvalidCastException, which the catch below logs.
            var selectedClashes = new HashSet<Guid>(clashListView.SelectedItems.Cast<TreeNode>()
                .Select(n => ((ClashItem)n.Tag).Guid));

            // The dialog receives only the number of selected clashes, while the set of Guids
            // itself goes to syncIssues.
            var settings = new SyncIssuesSettings(testChoices, selectedClashes.Count)
            {
                Owner = Window.GetWindow(this)
            };
            // ShowDialog returns a nullable bool, so a closed or cancelled dialog (false or null)
            // stops the flow, and so does a dialog that never set SyncRequested.
            if (settings.ShowDialog() != true || !settings.SyncRequested) return;

            RequireSyncDocument(doc, authoredPath);

            await syncIssues(settings.Options, selectedClashes);
        }
        catch (Exception ex)
        {
            LogError(ex);
        }
    }

    /// <summary>
    /// Asks the COM bridge's object factory for an empty property vector that the export option
    /// builders fill in.
    /// </summary>
    public static InwOaPropertyVec CreateComPropertyVec()
    {
        return (InwOaPropertyVec)ComApiBridge.State.ObjectFactory(nwEObjectType.eObjectType_nwOaPropertyVec, null, null);
    }

    /// <summary>
    /// The new property gets only its name here, and callers set its value before adding it to a
    /// collection.
    /// </summary>
    public static InwOaProperty CreateComProperty(string name)
    {
        InwOaProperty property = (InwOaProperty)ComApiBridge.State.ObjectFactory(nwEObjectType.eObjectType_nwOaProp, null, null);
        property.name = name;
        return property;
    }
    /// <summary>
    /// Builds the property vector of image-export settings. The format entry uses one of two
    /// identifiers chosen by exportAsJpeg, and qualityRatio is used only for PNG, where compression
    /// is 1 - qualityRatio, so 0.8 becomes 0.2.
    /// </summary>
    public static InwOaPropertyVec CreateExportImageOptions(int width, int height, int antiAliasLevel, double qualityRatio, bool exportAsJpeg)
    {
        InwOaPropertyVec opt = CreateComPropertyVec();
        InwOaPropertyColl props = opt.Properties();

        InwOaProperty prop = CreateComProperty("export.image.format");
        prop.value = exportAsJpeg ? ("lcodpexjpg") : ("lcodpexpng");
        props.Add(prop);

        prop = CreateComProperty("export.image.width");
        prop.value = width;
        props.Add(prop);

        prop = CreateComProperty("export.image.height");
        prop.value = height;
        props.Add(prop);

        prop = CreateComProperty("export.image.anti-alias.level");
        prop.value = antiAliasLevel;
        props.Add(prop);

        if (!exportAsJpeg)
        {
            prop = CreateComProperty("export.image.png.compression");
            prop.value = 1 - qualityRatio;
            props.Add(prop);
        }

        return opt;
    }

    /// <summary>
    /// Wraps the awaited sync so that its exceptions reach LogError instead of escaping an async
    /// void method.
    /// </summary>
    private async void btn_Sync_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await btn_Sync_ClickAsync(sender, e);
        }
        catch (Exception ex)
        {
            LogError(ex);
        }
    }

    /// <summary>
    /// Listeners are unhooked before any work, and the finally block rehooks them in reverse order,
    /// so an early return (no project, or a cancelled dialog) still restores them.
    /// </summary>
    private async Task btn_Sync_ClickAsync(object sender, RoutedEventArgs e)
    {
        unloadFunctions();
        UnRegisterChanges();
        try
        {
            // After authentication a null projectId means no project is available, and the flow
            // returns, with the finally block still running.
            await ACCAuth();
            if (projectId == null) return;

            var usersHelper = new AccProjectUsersHelper(accessToken!);
            // The project id is passed with a "b." prefix, and the cached user list is reused
            // because forceRefresh is false.
            Dictionary<string, string> accUsers = await usersHelper.GetAllProjectUsersAsync("b." + projectId, forceRefresh: false);

            var selectedClashes = new HashSet<Guid>(clashListView.SelectedItems.Cast<TreeNode>()
                .Select(n => ((ClashItem)n.Tag).Guid));
            // With linkedOnly set, the dialog lists only the test choices that AccSyncService
            // reports as linked.
            var settings = new SyncIssuesSettings(
                AccSyncService.LinkedTestChoices(), selectedClashes.Count, linkedOnly: true)
            { Owner = Window.GetWindow(this) };
            if (settings.ShowDialog() != true || !settings.SyncRequested) return;

            await AccSyncService.PushClashesToIssuesAsync(accUsers, settings.Options, selectedClashes);
            // The issues-updated event is raised only when the push finished without throwing.
            AppEvents.RaiseIssuesUpdated();
        }
        catch (Exception ex)
        {
            LogError(ex);
        }
        finally
        {
            RegisterChanges();
            loadFunctions();
        }
    }

    /// <summary>
    /// Delegates to AccSyncService, so callers await the same authentication that the sync handlers
    /// use.
    /// </summary>
    public static Task ACCAuth() => AccSyncService.AuthenticateAsync();

    /// <summary>
    /// Resolves the lineage URN of the cloud source file containing the item by walking up its parents
    /// until an item's File Name carries urn:adsk.wipprod:dm.lineage:*. When none does, the topmost
    /// item's display name is matched against the live root items.
    /// </summary>
    public static string? GetModelUrnFromParent(ModelItem? item) => GetModelUrnFromParent(item, false);

    // deepScan: when the name match fails, also search the live model tree for the item's InstanceGuid.
    public static string? GetModelUrnFromParent(ModelItem? item, bool deepScan)
    {
        // A null item resolves to null without touching the model or the caches.
        if (item == null) return null;

        // UrnFromChain also returns the last item it could reach, which the name fallback below
        // uses.
        string? urn = UrnFromChain(item, out ModelItem topmost);
        if (urn != null) return urn;
        // Fallback: re-anchor a detached item on the live tree by its topmost item's display name.
        string? rootName = null;
        // Reading DisplayName may throw for a detached item. The error is swallowed, so rootName
        // stays null and the name match is skipped.
        try { rootName = topmost?.DisplayName; } catch { }
        if (!string.IsNullOrEmpty(rootName))
        {
            try
            {
                foreach (ModelItem root in Application.MainDocument.Models.RootItems)
                {
                    // The name comparison ignores case. A matching root whose File Name yields no
                    // URN does not end the search, because a later root with the same name may
                    // still match.
                    if (string.Equals(root.DisplayName, rootName, StringComparison.OrdinalIgnoreCase))
                    {
                        urn = TryReadUrn(root);
                        if (urn != null) return urn;
                    }
                }
            }
            catch (Exception ex) { LogError(ex); }
        }
        // Without deepScan the caller gets null here, and the slower GUID scan and its logging are
        // skipped.
        if (!deepScan) return null;
        urn = UrnFromLiveTreeByGuid(item);
        // The static flag limits this diagnostic to one entry per session, no matter how many
        // items fail afterwards.
        if (urn == null && !_pinReanchorFailureLogged)
        {
            _pinReanchorFailureLogged = true;
            LogError(new Exception(
                "Pin resolver: the clash item is detached from the live model tree and could not be re-anchored (root name '" +
                (rootName ?? "unreadable") + "' matched no live model; InstanceGuid lookup also failed). " +
                "Further re-anchor failures this session are not logged."));
        }
        return urn;
    }

    /// <summary>
    /// Walks from the item up through its parents and returns the first URN found. For an item
    /// under parent A under root R, with no URN anywhere, it reads item, A and R and sets topmost
    /// to R. If reading Parent throws, the walk stops and topmost keeps the last item that was
    /// read.
    /// </summary>
    private static string? UrnFromChain(ModelItem? item, out ModelItem? topmost)
    {
        topmost = item;
        ModelItem? cur = item;
        while ((NativeHandle)cur != (NativeHandle)null)
        {
            string? urn = TryReadUrn(cur);
            if (urn != null) return urn;
            topmost = cur;
            try { cur = cur.Parent; } catch { break; }
        }

        return null;
    }

    /// <summary>
    /// Reads the "File Name" property of the "Item" category. Only values containing "nwacc" are
    /// matched, and the regex stops at the first '/', so "…urn:adsk.wipprod:dm.lineage:abc/def"
    /// gives "urn:adsk.wipprod:dm.lineage:abc". Any exception yields null.
    /// </summary>
    private static string? TryReadUrn(ModelItem? node)
    {
        try
        {
            var prop = node?.PropertyCategories?.FindPropertyByDisplayName("Item", "File Name");
            string? fileName = prop?.Value?.ToString();
            if (fileName != null && fileName.Contains("nwacc"))
            {
                var m = Regex.Match(fileName, @"urn:adsk\.wipprod:dm\.lineage:[^/]+");
                if (m.Success) return m.Value;
            }
        }
        catch { }

        return null;
    }

    // Results, including misses (null), are cached per InstanceGuid for the session.
    private static string? UrnFromLiveTreeByGuid(ModelItem? item)
    {
        System.Guid instance;
        // An unreadable or empty InstanceGuid returns null without adding a cache entry.
        try { instance = item.InstanceGuid; } catch { return null; }
        if (instance == System.Guid.Empty) return null;
        // The lock covers only the lookup and the store, and the tree scan below runs outside it.
        lock (_urnByInstanceGuid) if (_urnByInstanceGuid.TryGetValue(instance, out string? cached)) return cached;
        string? result = null;
        try
        {
            foreach (ModelItem root in Application.MainDocument.Models.RootItems)
            {
                string? urn = TryReadUrn(root);
                if (urn == null) continue;
                // Only roots that carry a URN are searched, and each search walks the root's full
                // set of descendants.
                if (root.DescendantsAndSelf.Any(i => i.InstanceGuid == instance)) { result = urn; break; }
            }
        }
        catch (Exception ex) { LogError(ex); }
        // A miss is stored as null, so the same item is not scanned again during the session.
        lock (_urnByInstanceGuid) _urnByInstanceGuid[instance] = result;
        return result;
    }

    // Native units per meter of the model whose file carries the lineage urn; 0 when no loaded model matches.
    // Each urn/units pair is logged once per session.
    public static double GetModelUnitsPerMeter(string? lineageUrn)
    {
        // A null or empty URN returns 0 without caching or logging.
        if (string.IsNullOrEmpty(lineageUrn)) return 0;
        // Only positive results are cached (see below), so a URN that matched no model is searched
        // again on every call.
        lock (_unitsPerMeterByUrn) if (_unitsPerMeterByUrn.TryGetValue(lineageUrn, out double cached)) return cached;
        double upm = 0;
        string unitsName = "unknown";
        try
        {
            foreach (Model model in Application.MainDocument.Models)
            {
                string? file = null, source = null;
                try { file = model.FileName; source = model.SourceFileName; } catch { }
                // The first model whose FileName or SourceFileName contains the URN as a substring
                // supplies the units.
                if ((file != null && file.Contains(lineageUrn)) || (source != null && source.Contains(lineageUrn)))
                {
                    unitsName = model.Units.ToString();
                    upm = ModelCoords.UnitsPerMeter(model.Units);
                    break;
                }
            }
        }
        catch (Exception ex) { LogError(ex); }
        if (upm > 0) lock (_unitsPerMeterByUrn) _unitsPerMeterByUrn[lineageUrn] = upm;
        bool first;
        // HashSet.Add returns false for a key it already holds. Because the key joins the URN and
        // the units name, a URN first logged as "unknown" is logged again once its units resolve.
        lock (_unitsLoggedUrns) first = _unitsLoggedUrns.Add(lineageUrn + "|" + unitsName);
        if (first)
        {
            LogError(new Exception("[pin-units] '" + lineageUrn + "': native units " + unitsName + " (" +
                (upm > 0 ? upm.ToString("F4") + " units/m" : "no per-model scaling") + "). Pin coordinates convert " +
                "between this space and the project transform's reference space."));
            // When no units were found, the list of loaded models is also written, at most once
            // per session.
            if (upm <= 0) LogModelInventoryOnce();
        }
        return upm;
    }

    // Builds the placement of the model whose file carries the lineage urn from its Model.Transform.
    // Resolved placements are cached per urn.
    public static RenneMex.Clash_Detection.Support_Classes.ModelPlacement? GetModelPlacement(string? lineageUrn)
    {
        if (string.IsNullOrEmpty(lineageUrn)) return null;
        lock (_placementByUrn) if (_placementByUrn.TryGetValue(lineageUrn, out var cached)) return cached;
        RenneMex.Clash_Detection.Support_Classes.ModelPlacement? placement = null;
        try
        {
            foreach (Model model in Application.MainDocument.Models)
            {
                string? file = null, source = null;
                try { file = model.FileName; source = model.SourceFileName; } catch { }
                if ((file != null && file.Contains(lineageUrn)) || (source != null && source.Contains(lineageUrn)))
                {
                    Transform3D transform = model.Transform;
                    // A model with no transform leaves placement null, and the null result is not
                    // cached.
                    if ((NativeHandle)transform == (NativeHandle)null) break;
                    Matrix3 linear = transform.Linear;
                    // r is filled row by row with Get called as (col, row), so r[1] holds Get(1,
                    // 0). VerifyPlacementRotation later tests the transposed alternative of this
                    // layout.
                    double[] r = new double[9];
                    for (int row = 0; row < 3; row++)
                        for (int col = 0; col < 3; col++)
                            r[row * 3 + col] = linear.Get(col, row);
                    double[] t = { transform.Translation.X, transform.Translation.Y, transform.Translation.Z };
                    double unitsPerMeterLocal = ModelCoords.UnitsPerMeter(model.Units);
                    double unitsPerMeterDoc = ModelCoords.UnitsPerMeter(Application.MainDocument.Units);
                    // The ratio of model units to document units. A millimetre model (1000 per
                    // metre) in a metre document (1 per metre) gives 1000. If either value is
                    // unknown (0 or less), the ratio is 1.
                    double unitScale = unitsPerMeterLocal > 0 && unitsPerMeterDoc > 0 ? unitsPerMeterLocal / unitsPerMeterDoc : 1;
                    // Built with scale 1 only to read the transform's own linear scale K.
                    var rawPlacement = RenneMex.Clash_Detection.Support_Classes.ModelPlacement.Create(r, t, 1.0);
                    if (rawPlacement == null) break;
                    double K = rawPlacement.LinearScale;
                    double effectiveScale;

                    // If K is within 2% of 1, the transform carries no unit conversion and
                    // unitScale is applied. If K is about 1/unitScale (for example K = 0.001 with
                    // unitScale = 1000, within 0.02/1000), the conversion is already inside the
                    // transform and the scale is 1. Any other K is logged and treated as 1.
                    if (Math.Abs(K - 1.0) <= 0.02)
                        effectiveScale = unitScale;
                    else if (unitScale > 1e-12 && Math.Abs(K - 1.0 / unitScale) <= 0.02 / unitScale)
                        effectiveScale = 1;
                    else
                    {
                        effectiveScale = 1;
                        LogError(new Exception($"[pin-place] '{lineageUrn}': unexpected linear scale {K:G6} (expected 1 or {1.0 / unitScale:G6}); trusting Model.Transform as-is."));
                    }

                    placement = RenneMex.Clash_Detection.Support_Classes.ModelPlacement.Create(r, t, effectiveScale);
                    if (placement == null) break;
                    LogError(new Exception(
                        $"[pin-place] '{lineageUrn}': T=({t[0]:F2},{t[1]:F2},{t[2]:F2}) K={effectiveScale:G6} linScale={K:G6} " +
                        $"L=[{r[0]:G4},{r[1]:G4},{r[2]:G4};{r[3]:G4},{r[4]:G4},{r[5]:G4};{r[6]:G4},{r[7]:G4},{r[8]:G4}]" +
                        (placement.IsIdentity ? " (identity)" : "")));
                    // The search stops at the first matching model, even if Create returned null
                    // for it.
                    break;
                }
            }
        }
        catch (Exception ex) { LogError(ex); placement = null; }
        // Only successful placements are cached, so failures are retried on the next call.
        if (placement != null) lock (_placementByUrn) _placementByUrn[lineageUrn] = placement;
        return placement;
    }

    // Checks a rotated placement against the pinned element's bounding-box centre; when the transposed
    // rotation lands clearly closer, the cached placement is swapped. At most two attempts per model.
    public static void VerifyPlacementRotation(string? lineageUrn, double[]? pinViewable, string? externalId, string? viewableName)
    {
        try
        {
            // Needs a URN, a pin with at least three coordinates and an external id. Otherwise
            // nothing is checked or counted.
            if (string.IsNullOrEmpty(lineageUrn) || pinViewable == null || pinViewable.Length < 3 || string.IsNullOrEmpty(externalId)) return;
            lock (_placementVerified) if (_placementVerified.Contains(lineageUrn)) return;
            lock (_placementVerified)
            {
                _placementVerifyAttempts.TryGetValue(lineageUrn, out int prior);
                if (prior >= 2) return; // no verdict in ≤2 attempts → the first placement stays
            }
            RenneMex.Clash_Detection.Support_Classes.ModelPlacement? placement = GetModelPlacement(lineageUrn);
            if (placement == null) return;
            // With an identity rotation the transposed form is the same rotation, so the URN is
            // marked verified immediately.
            if (placement.RotationIsIdentity) { lock (_placementVerified) _placementVerified.Add(lineageUrn); return; }
            lock (_placementVerified)
            {
                // The attempt is counted before the target is resolved, so an unresolved target or
                // an inconclusive result still uses up one of the two attempts.
                _placementVerifyAttempts.TryGetValue(lineageUrn, out int prior);
                _placementVerifyAttempts[lineageUrn] = prior + 1;
            }
            double[]? target = RenneMex.Clash_Detection.Support_Classes.AccPathResolver.BoundingBoxCenter(
                RenneMex.Clash_Detection.Support_Classes.AccPathResolver.Resolve(viewableName, externalId));
            if (target == null) return; // unresolved → retry on the next click
            ModelPlacement? transposed = placement.WithTransposedLinear();
            if (transposed == null) { lock (_placementVerified) _placementVerified.Add(lineageUrn); return; }
            // The straight-line distance, in world units, from a converted pin position to the
            // element's bounding-box centre.
            double residual(double[] world) => Math.Sqrt(
                (world[0] - target[0]) * (world[0] - target[0]) +
                (world[1] - target[1]) * (world[1] - target[1]) +
                (world[2] - target[2]) * (world[2] - target[2]));
            double resOriginal = residual(placement.ViewableToWorld(pinViewable));
            double resTransposed = residual(transposed.ViewableToWorld(pinViewable));
            // A verdict needs a factor of two. With transposed 4 and original 10 the placement is
            // swapped, with original 10 and transposed 30 it is confirmed, and with 6 against 10
            // the result is inconclusive.
            if (resTransposed < resOriginal * 0.5)
            {
                // Replacing the cache entry makes every later GetModelPlacement call for this URN
                // return the transposed placement.
                lock (_placementByUrn) _placementByUrn[lineageUrn] = transposed;
                LogError(new Exception($"[pin-conv] '{lineageUrn}': TRANSPOSED rotation matches the pinned element ({resTransposed:F1} vs {resOriginal:F1} units) — placement swapped."));
            }
            else if (resOriginal < resTransposed * 0.5)
                LogError(new Exception($"[pin-conv] '{lineageUrn}': rotation convention confirmed ({resOriginal:F1} vs {resTransposed:F1} units)."));
            else
                return; // inconclusive (e.g. axisymmetric element) → retry on the next click
            // Reached only after a swap or a confirmation, and it stops any further checks for
            // this URN.
            lock (_placementVerified) _placementVerified.Add(lineageUrn);
        }
        catch (Exception ex) { LogError(ex); }
    }

    private static void LogModelInventoryOnce()
    {
        // The static flag allows one inventory dump per session.
        if (_modelInventoryLogged) return;
        _modelInventoryLogged = true;
        try
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder("[pin-units] loaded models (for unmatched-urn diagnosis):");
            foreach (Model model in Application.MainDocument.Models)
            {
                string file = "", source = "", units = "?";
                // If one of these reads throws, that value and any later ones in the statement
                // keep their placeholder defaults, so the rest of the list still gets written.
                try { file = model.FileName; source = model.SourceFileName; units = model.Units.ToString(); } catch { }
                sb.AppendLine().Append("  units=").Append(units).Append(" file='").Append(file).Append("' source='").Append(source).Append("'");
            }
            LogError(new Exception(sb.ToString()));
        }
        catch (Exception ex) { LogError(ex); }
    }

    private void btn_IssueViewer_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Looks up the dock pane plugin record by its id, loads the plugin and activates its
            // pane. Any failure along the way is logged.
            var plugin = Application.Plugins.FindPlugin("EZ Issue Manager.EZ") as DockPanePluginRecord;
            var x = Application.Plugins.PluginRecords;
            var y = Application.Plugins;
            var wone = (RenneMex.Navisworks.IssueDock)plugin.LoadPlugin();
            wone.ActivatePane();
        }
        catch (Exception ex)
        {
            LogError(ex);
        }
    }

    private void GoToIssue_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Requires the selected row to be a TreeNode whose Tag is a ClashItem. Otherwise the
            // user gets a toast.
            if (!(clashListView.SelectedItem is TreeNode node) || !(node.Tag is ClashItem cd))
            {
                Toast.Show(RootGrid, "Select a clash first");
                return;
            }

            // Issue link comments live on the clash results; group rows fall back to the group's comments.
            CommentCollection? comments = cd.ClashResult != (NativeHandle)null
                ? cd.ClashResult.Comments
                : cd.ClashResultGroup?.Comments;
            string issueGuid = "";
            if (comments != (NativeHandle)null)
                foreach (Comment c in comments)
                {
                    // The first comment containing "EZ_Issues/" wins, and the id is its second
                    // '/'-separated segment, so "EZ_Issues/42" gives "42".
                    if (c.Body.Contains("EZ_Issues/"))
                    {
                        issueGuid = c.Body.Split('/')[1];
                        break;
                    }
                }
            if (issueGuid == "")
            {
                Toast.Show(RootGrid, "This clash has no linked ACC issue yet. Run Sync Issues first.");
                return;
            }

            // The viewer is opened before the event is raised, and a false return from the event
            // shows the failure toast.
            btn_IssueViewer_Click(null, null);
            if (!AppEvents.RaiseGoToIssueRequested(issueGuid))
                Toast.Show(RootGrid, "The Issue Viewer could not be opened.");
        }
        catch (Exception ex)
        {
            LogError(ex);
        }
    }

    private void cb_assignees_DropDownClosed(object sender, EventArgs e)
    {
        // Returns before unhooking anything, so there is nothing to restore on this path.
        if (CB_GroupClashesBy.SelectedIndex == 1)
        {
            return;
        }
        unloadFunctions();
        UnRegisterChanges();
        try
        {
            if (cb_assignees.SelectedIndex != -1 && testlistview.SelectedIndex != -1)
            {
                DocumentClash dc = Application.MainDocument.GetClash();

                DocumentClashTests tests = dc.TestsData;
                var groupedClashes = GroupingFunctions.GetClashTests(tests);

                var clashTestToUpdate = groupedClashes.Keys.Where(x => x.Guid == ((ClashTestItem)testlistview.SelectedItem).Guid).FirstOrDefault();

                // The test is edited by copying it, setting the copy's default assignee and then
                // replacing the original with TestsEditTestFromCopy.
                var newTest = (ClashTest)((SavedItem)clashTestToUpdate).CreateCopy();
                newTest.DefaultAssignee = new Assignee(cb_assignees.SelectedItem.ToString());
                tests.TestsEditTestFromCopy(clashTestToUpdate, newTest);
            }
        }
        catch (Exception ex)
        {
            LogError(ex);
        }

        // Runs after the catch, which catches every exception, so listeners are restored even when
        // the edit fails.
        loadFunctions();
        RegisterChanges();
    }

    private async void btn_testing_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await btn_testing_ClickAsync(sender, e);
        }
        catch (Exception ex)
        {
            LogError(ex);
        }
    }

    private async Task btn_testing_ClickAsync(object sender, RoutedEventArgs e)
    {
    }

    private void selectedElement_Click(object sender, RoutedEventArgs e)
    {
        unloadFunctions();
        UnRegisterChanges();
        try
        {
            // Only the checked branch takes a new snapshot of the current selection and all its
            // descendants into selectedGuids. Both branches then refresh the form and the table
            // levels.
            if (selectedElement.IsChecked.GetValueOrDefault())
            {
                selectedElement.Content = "Filter: Selection";
                selectedGuids = new HashSet<ModelItem>(Application.MainDocument.CurrentSelection.SelectedItems.DescendantsAndSelf);
                updateForm();
                QueryTableLevels();
            }
            else
            {
                selectedElement.Content = "Filter: None";
                updateForm();
                QueryTableLevels();
            }
        }
        catch (Exception ex)
        {
            LogError(ex);
        }
        RegisterChanges();
        loadFunctions();
    }
}
