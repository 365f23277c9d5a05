/*
 * A WPF window that creates Navisworks clash tests from every pairing of an item picked in list A
 * with an item picked in list B. The constructor loads the naming preferences from a JSON setting.
 * When initializeHost is true it also builds two independent model trees and two independent
 * saved-set trees from the main document, and binds list A and list B to them. ReadNaming turns
 * the naming controls into validated options; the live preview and SaveNaming both use it. On the
 * create button, naming is saved and the tolerance is checked. Each selected pair then gets its
 * own transaction, repeated name pairs are skipped, a configured ClashTest is added under the
 * tests root, and the window closes.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Clash_Detection.Support_Classes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Application = Autodesk.Navisworks.Api.Application;
using GroupItem = Autodesk.Navisworks.Api.GroupItem;

namespace RenneMex.Clash_Detection.UI
{
    /// <summary>
    /// Interaction logic for AutoClashTest.xaml
    /// </summary>
    public partial class AutoClashTest : Window
    {
        /// <summary>
        /// Naming options in force for this window. They are loaded from settings in the
        /// constructor and replaced only by a successful SaveNaming. Button_Click uses them to name
        /// every test it creates.
        /// </summary>
        private AutoClashNamingOptions _naming;
        /// <summary>
        /// Created with a callback that calls SaveNaming(true). With automatic set to true, an
        /// invalid entry makes the save return false without showing a message box.
        /// </summary>
        private PreferenceAutoSave _namingAutoSave;
        /// <summary>
        /// The parameterless constructor passes true, so the trees are built from the open
        /// document.
        /// </summary>
        public AutoClashTest() : this(true) { }
        /// <summary>
        /// The unit that the text in tb_tolerance is currently written in. It starts as "ft", the
        /// first entry that populateSelectTab puts in cb_TestUnit. AutoToleranceUnitsChanged
        /// changes it only after a conversion succeeds.
        /// </summary>
        private string _toleranceUnit = "ft";
        /// <summary>
        /// With initializeHost false, the three populate calls are skipped, so the window never
        /// reads Application.MainDocument and the tree roots stay unassigned.
        /// </summary>
        public AutoClashTest(bool initializeHost)
        {
            // Called before InitializeComponent, so whatever it loads is already in place when the
            // XAML is parsed.
            RenneMex.UI.AppearanceResources.EnsureLoaded();
            this.InitializeComponent();
            // Attaches the token list for naming templates to the NamingTokens control, with
            // TestNaming as the only target box.
            NamingTokenPicker.Attach(NamingTokens,AutoClashNamingOptions.Tokens,new[] { TestNaming});
            this.Height = 600;
            this.Width = 800;
            try
            {
                // Malformed JSON throws here. The error is logged and _naming stays null, and the
                // next step replaces it with defaults.
                _naming=JsonConvert.DeserializeObject<AutoClashNamingOptions>(
                    Properties.Settings.Default.AutoClashNamingPreferences);
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }

            // Falls back to default options when nothing could be deserialized.
            _naming = _naming ?? new AutoClashNamingOptions();
            UseNaming.IsChecked = _naming.Enabled;
            TestNaming.Text = _naming.Template;
            NamingStart.Text = _naming.Start.ToString();
            // Run once by hand so the enabled state and the preview match the loaded values. The
            // handler ignores its sender and event arguments.
            NamingChanged(null, null);
            // Set up after the controls are filled, so an automatic save reads the loaded values
            // and not blank controls.
            _namingAutoSave = new PreferenceAutoSave(this,
                () => SaveNaming(true), null, null);
            // populateModels and populateSearchSets must run before populateSelectTab, because
            // populateSelectTab binds the trees to roots that those two methods create.
            if (initializeHost)
            {
                populateModels();
                populateSearchSets();
                populateSelectTab();
            }
        }

        /// <summary>
        /// Builds naming options from the checkbox and the two text boxes. Every caller catches
        /// ArgumentException and shows its message.
        /// </summary>
        private AutoClashNamingOptions ReadNaming()
        {
            // int.TryParse fails for text such as "12a", "1.5" or an empty box, and then
            // ArgumentException is thrown.
            if (!int.TryParse(NamingStart.Text, out var start))
            {
                throw new ArgumentException(
                    "Start number must be a positive whole number.");
            }
            // A null (indeterminate) checkbox counts as disabled. The template is trimmed, so
            // surrounding spaces never reach the name.
            var options = new AutoClashNamingOptions
            {
                Enabled = UseNaming.IsChecked == true,
                Template = TestNaming.Text.Trim(),
                Start = start
            };
            // Validated here, so the preview and the save apply the same rules.
            options.Validate();
            return options;
        }

        /// <summary>
        /// Refreshes the enabled state and the example name whenever a naming control changes.
        /// </summary>
        private void NamingChanged(object sender, RoutedEventArgs e)
        {
            // Named controls can still be null if this handler fires while InitializeComponent is
            // loading the XAML, so it returns until all three exist.
            if (TestNaming == null || NamingStart == null || NamingPreview == null)
            {
                return;
            }
            // Both boxes follow the checkbox. The preview is still computed while they are
            // disabled.
            TestNaming.IsEnabled = NamingStart.IsEnabled =
                UseNaming.IsChecked == true;
            try
            {
                // Uses fixed sample values and index 0, which is the first index Button_Click
                // passes when it names the first test of a run.
                NamingPreview.Text = "Example: " + ReadNaming().Name(
                    "Mechanical", "Structure", "Hard", 0);
            }
            catch (ArgumentException ex)
            {
                // Invalid input replaces the example with the validation message.
                NamingPreview.Text = ex.Message;
            }
        }

        /// <summary>
        /// Persists the naming controls and returns whether they were valid. A failed read leaves
        /// _naming unchanged. automatic true suppresses the message box, and Button_Click passes
        /// false so the user sees why nothing was created.
        /// </summary>
        private bool SaveNaming(bool automatic)
        {
            try
            {
                _naming = ReadNaming();
                // Serialized into the same setting that the constructor deserializes.
                Properties.Settings.Default.AutoClashNamingPreferences =
                    JsonConvert.SerializeObject(_naming);
                Properties.Settings.Default.Save();
                return true;
            }
            catch (ArgumentException ex)
            {
                if (!automatic)
                {
                    System.Windows.MessageBox.Show(ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Rewrites the tolerance text in the newly chosen unit, for example a tolerance of 2 in ft
        /// is rewritten as its inch value when "in" is picked.
        /// </summary>
        private void AutoToleranceUnitsChanged(object sender, EventArgs e)
        {
            // Null when nothing is selected.
            var newUnit = cb_TestUnit.SelectedItem as string;
            // Returns when there is nothing to convert. If setting SelectedItem back re-raises
            // this handler, it also stops here, because the unit then equals _toleranceUnit.
            if (newUnit == null || newUnit == _toleranceUnit)
            {
                return;
            }
            // Unparseable or negative text blocks the change, because there is no value to
            // convert.
            if (!LengthUnits.TryParse(tb_tolerance.Text, out var tolerance)
                || tolerance < 0D)
            {
                // Restores the previous unit so the combo box keeps matching the unit of the text.
                cb_TestUnit.SelectedItem = _toleranceUnit;
                MessageBox.Show(
                    "Enter a finite, non-negative tolerance before changing units.");
                return;
            }

            // Converts from the old unit to the new one and writes the formatted result back.
            tb_tolerance.Text = LengthUnits.Format(
                LengthUnits.Convert(tolerance, _toleranceUnit, newUnit));
            // Updated last, so the next change converts from the unit the text is now in.
            _toleranceUnit = newUnit;
        }

        /// <summary>
        /// Fills the four combo boxes and binds each tree list to the tree that matches its mode.
        /// Errors are logged rather than thrown.
        /// </summary>
        private void populateSelectTab()
        {
            try
            {
                // The first list is replaced straight away. Each combo box gets its own new list.
                List<string> list = new List<string>();

                // Index 0 "Standard" means the model tree and index 1 "Sets" means saved selection
                // sets. The DropDownClosed handlers rely on this order.
                list = new List<string>() { "Standard", "Sets" };
                cb_SelectionA.ItemsSource = list;
                cb_SelectionA.SelectedIndex = 0;

                list = new List<string>() { "Standard", "Sets" };
                cb_SelectionB.ItemsSource = list;
                cb_SelectionB.SelectedIndex = 0;

                // The order must match the switch on cb_TestType.SelectedIndex in Button_Click: 0
                // Hard, 1 Hard (Conservative), 2 Clearance, 3 Duplicates.
                list = new List<string>(){ "Hard", "Hard (Conservative)", "Clearance", "Duplicates" };
                cb_TestType.ItemsSource = list;
                cb_TestType.SelectedIndex = 0;

                // These strings are passed as unit names to LengthUnits.Convert and
                // Unit_Conversion.ConvertInputToInternal. "ft" comes first to match the starting
                // value of _toleranceUnit.
                list = new List<string>() { "ft", "in", "m", "cm", "mm", "km", "yd", "mi" };
                cb_TestUnit.ItemsSource = list;
                cb_TestUnit.SelectedIndex = 0;

                // Both combo boxes were just set to index 0, so on this path the model trees are
                // the ones bound.
                if (cb_SelectionA.SelectedIndex == 0)
                {
                    // Clears every selection flag in the tree before it is shown.
                    ModelSelectNone(Model_Items);
                    this.tl_SelectionA.DataContext = Model_Items;
                }
                else
                {
                    // Sets mode binds the saved-set tree instead, after clearing its flags.
                    SearchSelectNone(Search_Sets);
                    this.tl_SelectionA.DataContext = Search_Sets;
                }
                // List B has its own tree objects, so a selection in A never marks a node in B.
                if (cb_SelectionB.SelectedIndex == 0)
                {
                    ModelSelectNone(Model_ItemsB);
                    this.tl_SelectionB.DataContext = Model_ItemsB;
                }
                else
                {
                    SearchSelectNone(Search_SetsB);
                    this.tl_SelectionB.DataContext = Search_SetsB;
                }


            }
            catch (Exception e)
            {
                ClashManager.LogError(e);
            }
        }

        /// <summary>
        /// Root of the model tree for list A. It has a null parent, and each child comes from one
        /// root item of the document.
        /// </summary>
        SelectionModelItem Model_Items;
        /// <summary>
        /// Builds the two model trees used by list A and list B. Each document root item is walked
        /// twice, so the two lists hold separate node objects with their own IsSelected flags.
        /// </summary>
        private void populateModels()
        {
            try
            {
                // RootItems of the main document's models. The enumeration below walks each one.
                ModelItemEnumerableCollection collection = Application.MainDocument.Models.RootItems;
                // Both roots are recreated on every call, which discards any earlier trees.
                Model_Items = new SelectionModelItem(null);
                Model_ItemsB = new SelectionModelItem(null);
                foreach (ModelItem modelItem in collection)
                {
                    SelectionModelItem masterItemOne = new SelectionModelItem(Model_Items);

                    // recursivePopModel returns a new node for modelItem, and that node replaces
                    // the placeholder.
                    masterItemOne = recursivePopModel(masterItemOne, 1, modelItem);

                    // Each root item gets its own top-level node.
                    Model_Items.Children.Add(masterItemOne);

                    SelectionModelItem masterItemTwo = new SelectionModelItem(Model_ItemsB);

                    // Same walk for list B, producing separate objects.
                    masterItemTwo = recursivePopModel(masterItemTwo, 1, modelItem);

                    Model_ItemsB.Children.Add(masterItemTwo);
                }
            }
            catch (Exception e)
            {
                // Any failure is logged. Roots assigned before the failure are kept, with whatever
                // children had been added.
                ClashManager.LogError(e);
            }
        }

        /// <summary>
        /// Builds a display node for modelItem. children is the depth, and the top-level call
        /// passes 1. Depth 1 recurses into children at depth 2, and the else branch builds those
        /// without recursing. So a root item "Level 1" with "Walls" under it shows both, but
        /// anything under "Walls" is left out.
        /// </summary>
        private SelectionModelItem recursivePopModel(SelectionModelItem parent, int children, ModelItem modelItem)
        {
            if (children < 2)
            {
                // The node holds the model item so Button_Click can put it into a clash selection.
                SelectionModelItem childItem = new SelectionModelItem(parent);
                childItem.DisplayName = modelItem.DisplayName;
                childItem.Model = modelItem;
                childItem.IsExpanded = false;
                childItem.IsSelected = false;
                // Marks this as a model node. SelectionSet1 sets these two visibility flags the
                // other way round for saved-set nodes.
                childItem.visiblefind = Visibility.Hidden;
                childItem.visiblemodel = Visibility.Visible;

                // An item with no children becomes a leaf.
                if (modelItem.Children.Any())
                {
                    foreach (ModelItem model in modelItem.Children)
                    {
                        // Recurses at the next depth. The child node is created with childItem as
                        // its parent and then added to childItem.Children.
                        SelectionModelItem tempchild = recursivePopModel(childItem, children + 1, model);
                        childItem.Children.Add(tempchild);

                    }
                }
                // Returns the node. The caller adds it to its own Children.
                return childItem;
            }
            else
            {
                // Depth 2 and below: the same node without children, which keeps the tree at two
                // levels.
                SelectionModelItem childItem = new SelectionModelItem(parent);
                childItem.DisplayName = modelItem.DisplayName;
                childItem.Model = modelItem;
                childItem.IsExpanded = false;
                childItem.IsSelected = false;
                childItem.visiblefind = Visibility.Hidden;
                childItem.visiblemodel = Visibility.Visible;

                return childItem;
            }

        }
        /// <summary>
        /// Root of the saved-set tree for list A.
        /// </summary>
        SelectionItem Search_Sets;
        /// <summary>
        /// Root of the model tree for list B. populateModels fills it alongside Model_Items.
        /// </summary>
        SelectionModelItem Model_ItemsB;
        /// <summary>
        /// Root of the saved-set tree for list B.
        /// </summary>
        SelectionItem Search_SetsB;
        /// <summary>
        /// Builds two independent saved-set trees from the document's selection-set root, one for
        /// each list.
        /// </summary>
        private void populateSearchSets()
        {
            try
            {
                // The root saved item of the document's selection sets. It is walked once per
                // list.
                SavedItem collection = Application.MainDocument.SelectionSets.RootItem;
                Search_Sets = new SelectionItem(null);
                Search_SetsB = new SelectionItem(null);
                // SelectionSet1 returns the same parent it was given, filled with children, so
                // this assignment keeps the new root.
                Search_Sets = SelectionSet1(collection, Search_Sets);
                Search_SetsB = SelectionSet1(collection, Search_SetsB);
            }
            catch (Exception e)
            {
                // A failure is logged and any partly built trees are kept.
                ClashManager.LogError(e);
            }
        }

        /// <summary>
        /// Adds item under parent and returns parent. An item with an empty DisplayName gets no
        /// node, and if it is a group its children are attached directly to parent. A named item
        /// gets a node, and if it is a group its children go under that node at any depth.
        /// </summary>
        private SelectionItem SelectionSet1(SavedItem item, SelectionItem parent)
        {
            // An unnamed item that is not a group adds nothing.
            if (item.DisplayName == "")
            {
                if (item.IsGroup)
                {
                    // The children are flattened into parent. Each call hands parent back, so the
                    // same node keeps collecting them.
                    foreach (SavedItem child in ((GroupItem)item).Children)
                    {
                        parent = SelectionSet1(child, parent);
                    }
                }
            }
            else
            {
                // The saved item is stored on the node so Button_Click can create a selection
                // source from it.
                SavedItem set = null;
                if (item != null)
                {
                    set = item;
                }
                // Saved-set nodes start collapsed and unselected.
                SelectionItem newItem = new SelectionItem(parent);
                newItem.DisplayName = item.DisplayName;
                newItem.Set = set;
                newItem.IsExpanded = false;
                newItem.IsSelected = false;
                // Marks this as a saved-set node, the reverse of the flags that recursivePopModel
                // sets.
                newItem.visiblefind = Visibility.Visible;
                newItem.visiblemodel = Visibility.Hidden;
                //--Is item a group--//

                if (item.IsGroup)
                {
                    foreach (SavedItem child in ((GroupItem)item).Children)
                    {
                        // Unlike the model tree, there is no depth limit here.
                        newItem = SelectionSet1(child, newItem);
                    }

                }

                // Added after its subtree is complete.
                parent.Children.Add(newItem);
            }
            // The caller's node is returned, not the new one.
            return parent;
        }
        /// <summary>
        /// Rebinds list A when its mode combo box closes, clearing selection flags in the tree
        /// about to be shown.
        /// </summary>
        private void cb_SelectionA_DropDownClosed(object sender, EventArgs e)
        {
            try
            {
                // Index 0 is "Standard" (model tree) and any other index is "Sets", following the
                // list order set in populateSelectTab.
                if (cb_SelectionA.SelectedIndex == 0)
                {
                    ModelSelectNone(Model_Items);
                    this.tl_SelectionA.DataContext = Model_Items;
                }
                else
                {
                    // If populateSearchSets never ran, the root is null. The call below then fails
                    // inside SearchSelectNone, which logs the error, and DataContext is set to
                    // null.
                    SearchSelectNone(Search_Sets);
                    this.tl_SelectionA.DataContext = Search_Sets;
                }
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }
        }
        /// <summary>
        /// Same as the list A handler, for list B and its own trees.
        /// </summary>
        private void cb_SelectionB_DropDownClosed(object sender, EventArgs e)
        {
            try
            {
                // Mode index for list B. Index 0 binds Model_ItemsB; any other index binds
                // Search_SetsB.
                if (cb_SelectionB.SelectedIndex == 0)
                {
                    ModelSelectNone(Model_ItemsB);
                    this.tl_SelectionB.DataContext = Model_ItemsB;
                }
                else
                {
                    SearchSelectNone(Search_SetsB);
                    this.tl_SelectionB.DataContext = Search_SetsB;
                }
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }
        }

        /// <summary>
        /// Recursively clears IsSelected on a model node and every descendant. Each level has its
        /// own try, so a failure on one node is logged and the loop over its siblings carries on.
        /// </summary>
        private void ModelSelectNone(SelectionModelItem model)
        {
            try
            {
                // The node is cleared before its children, top down.
                model.IsSelected = false;
                if (model.Children.Count > 0)
                {
                    foreach (SelectionModelItem child in model.Children)
                    {
                        ModelSelectNone(child);
                    }
                }
            }
            catch (Exception e)
            {
                ClashManager.LogError(e);
            }
        }

        /// <summary>
        /// Saved-set version of ModelSelectNone, with the same recursion and per-level error
        /// handling.
        /// </summary>
        private void SearchSelectNone(SelectionItem search)
        {
            try
            {
                // Clears this node before descending.
                search.IsSelected = false;
                if (search.Children.Count > 0)
                {
                    // Children are visited depth first, in list order.
                    foreach (SelectionItem child in search.Children)
                    {
                        SearchSelectNone(child);
                    }
                }
            }
            catch (Exception e)
            {
                ClashManager.LogError(e);
            }
        }
        /// <summary>
        /// Name pairs already turned into tests during the current click, keyed by the two display
        /// names joined together. Button_Click checks both orders, so (Duct, Wall) and (Wall, Duct)
        /// produce one test.
        /// </summary>
        HashSet<string> createdclashtests = new HashSet<string>();



        /// <summary>
        /// Creates one clash test per unique name pair from the cross product of the two lists'
        /// selections, reporting progress per pair, then closes the window. Invalid naming or
        /// tolerance input stops it before any test is made and leaves the window open.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // SaveNaming(false) has already shown the reason when it returns false.
            if (!SaveNaming(false))
            {
                return;
            }
            // Checked once before the loop. The same text is parsed again for each test.
            if (!LengthUnits.TryParse(tb_tolerance.Text, out var tolerance)
                || tolerance < 0D)
            {
                MessageBox.Show(
                    "Tolerance must be a finite, non-negative number.");
                return;
            }
            // Everything below runs inside the progress scope, and the scope is disposed even when
            // an exception leaves the handler.
            using (var progress = new ProgressScope(
                "Create clash tests", "Building test pairs", false))
            {
            // Each selected object is either a SelectionItem (saved set) or a SelectionModelItem
            // (model node), depending on each list's mode.
            var sel1 = tl_SelectionA.SelectedItems.Cast<object>().ToList();
            var sel2 = tl_SelectionB.SelectedItems.Cast<object>().ToList();
            // For example, 3 items in A and 4 in B give 12 pairs. checked makes an overflow throw
            // OverflowException here. That is outside the try below, so it is not logged by this
            // method.
            var totalPairs = checked(sel1.Count * sel2.Count);
            var processedPairs = 0;
            var createdTests = 0;
            // Display names of the tests already in the document, compared without regard to case,
            // so Unique can check each new name against them.
            var existingNames = new HashSet<string>(
                GroupingFunctions.GetClashTests(
                Application.MainDocument.GetClash().TestsData).Keys
                .Select(test => test.DisplayName),
                StringComparer.OrdinalIgnoreCase);
            // Starts the progress display at 0 of totalPairs.
            progress.Report(0, totalPairs, "Building test pairs");
            try
            {
                // Cleared at the start of each run, so duplicates are detected only among the
                // pairs of this click.
                createdclashtests.Clear();
                foreach (var a in sel1)
                {
                    // Checked before each row of A and before each pair. Once canceled, the inner
                    // break ends the row and the outer check then ends the loop.
                    if (progress.IsCanceled)
                    {
                        break;
                    }
                    foreach (var b in sel2)
                    {
                        if (progress.IsCanceled)
                        {
                            break;
                        }
                        // Each pair has its own transaction. A pair that throws is logged without
                        // committing, and the remaining pairs still run.
                        using (Transaction oTransaction = Application.MainDocument
                                                                    .BeginTransaction("Add Clash Test"))
                        {
                            try
                            {
                                SelectionItem A = null;
                                SelectionItem B = null;
                                SelectionModelItem MA = null;
                                SelectionModelItem MB = null;
                                string sA = "";
                                string sB = "";
                                // Fetched per pair, inside the pair's transaction.
                                DocumentClash clash = Application.MainDocument.GetClash();

                                DocumentClashTests tests = clash.TestsData;
                                // Anything that is not a SelectionItem is cast to
                                // SelectionModelItem. Any other type throws InvalidCastException,
                                // which is logged for that pair only.
                                if (a is SelectionItem)
                                {
                                    A = (SelectionItem)a;
                                    sA = A.DisplayName;
                                }
                                else
                                {
                                    MA = (SelectionModelItem)a;
                                    sA = MA.DisplayName;
                                }
                                if (b is SelectionItem)
                                {
                                    B = (SelectionItem)b;
                                    sB = B.DisplayName;
                                }
                                else
                                {
                                    MB = (SelectionModelItem)b;
                                    sB = MB.DisplayName;
                                }
                                // With cb_sameName checked, pairs whose names match, such as the
                                // same set picked in both lists, still create a test. Otherwise
                                // the else branch skips them. The two branches build the test the
                                // same way.
                                if (cb_sameName.IsChecked.GetValueOrDefault())
                                {
                                    // Example: the pair (Duct, Wall) adds "DuctWall". A later pair
                                    // (Wall, Duct) builds "WallDuct", finds "DuctWall", and is
                                    // skipped, so each unordered name pair makes one test.
                                    if (!createdclashtests.Contains(sA + sB) && !createdclashtests.Contains(sB + sA))
                                    {
                                        createdclashtests.Add(sA + sB);

                                        ClashTest clashTest;
                                        //create new clash test
                                        clashTest = new ClashTest();
                                        // A fresh Guid for each test.
                                        clashTest.Guid = System.Guid.NewGuid();
                                        
                                        // createdTests is the index given to the template, and it
                                        // counts only tests actually added. So if the second pair
                                        // is skipped, the third pair's test still receives index
                                        // 1. Unique then makes the name distinct from
                                        // existingNames.
                                        clashTest.CustomTestName =
                                            AutoClashNamingOptions.Unique(_naming.Name(sA,
                                            sB, cb_TestType.SelectedItem.ToString(), createdTests),
                                            existingNames);
                                        // The custom name is also used as the display name.
                                        clashTest.DisplayName =
                                            clashTest.CustomTestName;
                                        //Change the test to hard/clearance/duplicates depending on cb selection
                                        switch (cb_TestType.SelectedIndex)
                                        {
                                            // Case numbers follow the order of the cb_TestType
                                            // list. Any other index falls through to Hard.
                                            case 0:
                                                clashTest.TestType = ClashTestType.Hard;
                                                break;
                                            case 1:
                                                clashTest.TestType = ClashTestType.HardConservative;
                                                break;
                                            case 2:
                                                clashTest.TestType = ClashTestType.Clearance;
                                                break;
                                            case 3:
                                                clashTest.TestType = ClashTestType.Duplicate;
                                                break;
                                            default:
                                                clashTest.TestType = ClashTestType.Hard;
                                                break;
                                        }

                                        //Set the tolerance to the value selected
                                        if (LengthUnits.TryParse(
                                            tb_tolerance.Text, out var automaticTolerance)
                                            && automaticTolerance >= 0D)
                                        {
                                            // Converted from the selected unit name to the
                                            // internal value. If the text no longer parses, or
                                            // parses as negative, the test keeps the tolerance it
                                            // was created with.
                                            clashTest.Tolerance =
                                                Unit_Conversion.ConvertInputToInternal(
                                                automaticTolerance,
                                                cb_TestUnit.SelectedItem.ToString());
                                        }
                                        //Change the MergeComposites property to what has been selected on this interface
                                        clashTest.MergeComposites = (bool)cb_CompositeObject.IsChecked;

                                        //If object A is an item from the model hierachy (and not a saved selection set) member
                                        if (A == null)
                                        {
                                            // A single model item is wrapped in a one-item
                                            // collection, which is the form CopyFrom takes here.
                                            ModelItemCollection Item = new ModelItemCollection();
                                            Item.Add(MA.Model);
                                            clashTest.SelectionA.Selection.CopyFrom(Item);
                                        }
                                        //Else if object A is a Saved Selection Set
                                        else
                                        {
                                            //Create a SelectionSourceCollection to hold the saved selection source
                                            var sels = new SelectionSourceCollection();
                                            //add the current Selection Source of the selected Saved Selection Set to the SelectionSourceCollection
                                            sels.Add(Application.MainDocument.SelectionSets.CreateSelectionSource(A.Set));
                                            //Copy the Selection Source to the Navisworks test object
                                            clashTest.SelectionA.Selection.CopyFrom(sels);
                                        }

                                        //If object B is an item from the model hierachy (and not a saved selection set) member
                                        if (B == null)
                                        {
                                            // Same wrapping for side B when it is a model node.
                                            ModelItemCollection Item = new ModelItemCollection();
                                            Item.Add(MB.Model);
                                            clashTest.SelectionB.Selection.CopyFrom(Item);
                                        }
                                        //Else if object B is a Saved Selection Set
                                        else
                                        {
                                            //Create a SelectionSourceCollection to hold the saved selection source
                                            var sels = new SelectionSourceCollection();
                                            //add the current Selection Source of the selected Saved Selection Set to the SelectionSourceCollection
                                            sels.Add(Application.MainDocument.SelectionSets.CreateSelectionSource(B.Set));
                                            //Copy the Selection Source to the Navisworks test object
                                            clashTest.SelectionB.Selection.CopyFrom(sels);
                                        }

                                        //Set self intersect check on selection based on controls selection
                                        clashTest.SelectionA.SelfIntersect = (bool)tb_selfA.IsChecked;
                                        // The (bool) casts throw on an indeterminate checkbox, and
                                        // that is caught as a failure of this pair.
                                        clashTest.SelectionB.SelfIntersect = (bool)tb_selfB.IsChecked;

                                        //Select geometry types to include in the test from control stetings
                                        if (tb_surfacesB.IsChecked == true)
                                        {
                                            // The seven blocks below for side B each match one
                                            // exact on/off mix of the surface, line and point
                                            // boxes, with surfaces mapped to Triangles. For
                                            // example, surfaces on, lines off and points on gives
                                            // Triangles | Points. With all three off, or any box
                                            // indeterminate, no block matches and PrimitiveTypes
                                            // keeps its default.
                                            if (tb_linesB.IsChecked == false)
                                            {
                                                if (tb_pointsB.IsChecked == false)
                                                {
                                                    clashTest.SelectionB.PrimitiveTypes = PrimitiveTypes.Triangles;
                                                }
                                            }
                                        }

                                        // Lines only.
                                        if (tb_surfacesB.IsChecked == false)
                                        {
                                            if (tb_linesB.IsChecked == true)
                                            {
                                                if (tb_pointsB.IsChecked == false)
                                                {
                                                    clashTest.SelectionB.PrimitiveTypes = PrimitiveTypes.Lines;
                                                }
                                            }
                                        }

                                        // Points only.
                                        if (tb_surfacesB.IsChecked == false)
                                        {
                                            if (tb_linesB.IsChecked == false)
                                            {
                                                if (tb_pointsB.IsChecked == true)
                                                {
                                                    clashTest.SelectionB.PrimitiveTypes = PrimitiveTypes.Points;
                                                }
                                            }
                                        }

                                        // Surfaces and lines.
                                        if (tb_surfacesB.IsChecked == true)
                                        {
                                            if (tb_linesB.IsChecked == true)
                                            {
                                                if (tb_pointsB.IsChecked == false)
                                                {
                                                    clashTest.SelectionB.PrimitiveTypes = PrimitiveTypes.Triangles | PrimitiveTypes.Lines;
                                                }
                                            }
                                        }

                                        // Surfaces and points.
                                        if (tb_surfacesB.IsChecked == true)
                                        {
                                            if (tb_linesB.IsChecked == false)
                                            {
                                                if (tb_pointsB.IsChecked == true)
                                                {
                                                    clashTest.SelectionB.PrimitiveTypes = PrimitiveTypes.Triangles | PrimitiveTypes.Points;
                                                }
                                            }
                                        }

                                        // Lines and points.
                                        if (tb_surfacesB.IsChecked == false)
                                        {
                                            if (tb_linesB.IsChecked == true)
                                            {
                                                if (tb_pointsB.IsChecked == true)
                                                {
                                                    clashTest.SelectionB.PrimitiveTypes = PrimitiveTypes.Lines | PrimitiveTypes.Points;
                                                }
                                            }
                                        }

                                        // All three boxes on.
                                        if (tb_surfacesB.IsChecked == true)
                                        {
                                            if (tb_linesB.IsChecked == true)
                                            {
                                                if (tb_pointsB.IsChecked == true)
                                                {
                                                    clashTest.SelectionB.PrimitiveTypes = PrimitiveTypes.Triangles | PrimitiveTypes.Lines | PrimitiveTypes.Points;
                                                }
                                            }
                                        }


                                        // The same seven exact combinations for side A, driven by
                                        // the A checkboxes. All three off, or any box
                                        // indeterminate, leaves side A's primitive types
                                        // unchanged.
                                        if (tb_surfacesA.IsChecked == true)
                                        {
                                            if (tb_linesA.IsChecked == false)
                                            {
                                                if (tb_pointsA.IsChecked == false)
                                                {
                                                    clashTest.SelectionA.PrimitiveTypes = PrimitiveTypes.Triangles;
                                                }
                                            }
                                        }

                                        // Lines only for side A.
                                        if (tb_surfacesA.IsChecked == false)
                                        {
                                            if (tb_linesA.IsChecked == true)
                                            {
                                                if (tb_pointsA.IsChecked == false)
                                                {
                                                    clashTest.SelectionA.PrimitiveTypes = PrimitiveTypes.Lines;
                                                }
                                            }
                                        }

                                        // Points only for side A.
                                        if (tb_surfacesA.IsChecked == false)
                                        {
                                            if (tb_linesA.IsChecked == false)
                                            {
                                                if (tb_pointsA.IsChecked == true)
                                                {
                                                    clashTest.SelectionA.PrimitiveTypes = PrimitiveTypes.Points;
                                                }
                                            }
                                        }

                                        // Surfaces and lines for side A.
                                        if (tb_surfacesA.IsChecked == true)
                                        {
                                            if (tb_linesA.IsChecked == true)
                                            {
                                                if (tb_pointsA.IsChecked == false)
                                                {
                                                    clashTest.SelectionA.PrimitiveTypes = PrimitiveTypes.Triangles | PrimitiveTypes.Lines;
                                                }
                                            }
                                        }

                                        // Surfaces and points for side A.
                                        if (tb_surfacesA.IsChecked == true)
                                        {
                                            if (tb_linesA.IsChecked == false)
                                            {
                                                if (tb_pointsA.IsChecked == true)
                                                {
                                                    clashTest.SelectionA.PrimitiveTypes = PrimitiveTypes.Triangles | PrimitiveTypes.Points;
                                                }
                                            }
                                        }

                                        // Lines and points for side A.
                                        if (tb_surfacesA.IsChecked == false)
                                        {
                                            if (tb_linesA.IsChecked == true)
                                            {
                                                if (tb_pointsA.IsChecked == true)
                                                {
                                                    clashTest.SelectionA.PrimitiveTypes = PrimitiveTypes.Lines | PrimitiveTypes.Points;
                                                }
                                            }
                                        }

                                        // All three on for side A.
                                        if (tb_surfacesA.IsChecked == true)
                                        {
                                            if (tb_linesA.IsChecked == true)
                                            {
                                                if (tb_pointsA.IsChecked == true)
                                                {
                                                    clashTest.SelectionA.PrimitiveTypes = PrimitiveTypes.Triangles | PrimitiveTypes.Lines | PrimitiveTypes.Points;
                                                }
                                            }
                                        }


                                        // Adds the test under the document's tests root.
                                        // createdTests is incremented only after the add succeeds,
                                        // so the next name gets the next index.
                                        tests.TestsAddCopy(tests.Value.TestsRoot, clashTest);
                                        createdTests++;

                                    }


                                }
                                else
                                {
                                    // This branch handles cb_sameName unchecked. A pair whose two
                                    // names match is skipped without a test, though its
                                    // transaction still commits and its progress step is still
                                    // counted.
                                    if (sA != sB) //if item A is not the same as item B and create same name tests is not checked
                                    {
                                        // The same unordered name-pair check as the branch above.
                                        if (!createdclashtests.Contains(sA + sB) && !createdclashtests.Contains(sB + sA))
                                        {
                                            createdclashtests.Add(sA + sB);

                                            ClashTest clashTest;
                                            //create new clash test
                                            clashTest = new ClashTest();
                                            // From here on, the test is built exactly as in the
                                            // same-name branch.
                                            clashTest.Guid = System.Guid.NewGuid();
                                            
                                            // Named from the template with the running count, then
                                            // made distinct from the existing names.
                                            clashTest.CustomTestName =
                                            AutoClashNamingOptions.Unique(_naming.Name(sA,
                                            sB, cb_TestType.SelectedItem.ToString(), createdTests),
                                            existingNames);
                                            // The display name matches the custom name.
                                            clashTest.DisplayName = clashTest.CustomTestName;
                                            //Change the test to hard/clearance/duplicates depending on cb selection
                                            switch (cb_TestType.SelectedIndex)
                                            {
                                                // Index 0, the first cb_TestType entry.
                                                case 0:
                                                    clashTest.TestType = ClashTestType.Hard;
                                                    break;
                                                case 1:
                                                    clashTest.TestType = ClashTestType.HardConservative;
                                                    break;
                                                case 2:
                                                    clashTest.TestType = ClashTestType.Clearance;
                                                    break;
                                                case 3:
                                                    clashTest.TestType = ClashTestType.Duplicate;
                                                    break;
                                                default:
                                                    clashTest.TestType = ClashTestType.Hard;
                                                    break;
                                            }

                                            //Set the tolerance to the value selected
                                            if (LengthUnits.TryParse(
                                                tb_tolerance.Text, out var automaticTolerance)
                                                && automaticTolerance >= 0D)
                                            {
                                                // Re-parsed for each test. It converts from the
                                                // currently selected unit, just as above.
                                                clashTest.Tolerance =
                                                    Unit_Conversion.ConvertInputToInternal(
                                                    automaticTolerance,
                                                    cb_TestUnit.SelectedItem.ToString());
                                            }
                                            //Change the MergeComposites property to what has been selected on this interface
                                            clashTest.MergeComposites = (bool)cb_CompositeObject.IsChecked;

                                            //If object A is an item from the model hierachy (and not a saved selection set) member
                                            if (A == null)
                                            {
                                                // The model node is put into a one-item collection
                                                // for side A.
                                                ModelItemCollection Item = new ModelItemCollection();
                                                Item.Add(MA.Model);
                                                clashTest.SelectionA.Selection.CopyFrom(Item);
                                            }
                                            //Else if object A is a Saved Selection Set
                                            else
                                            {
                                                //Create a SelectionSourceCollection to hold the saved selection source
                                                var sels = new SelectionSourceCollection();
                                                //add the current Selection Source of the selected Saved Selection Set to the SelectionSourceCollection
                                                sels.Add(Application.MainDocument.SelectionSets.CreateSelectionSource(A.Set));
                                                //Copy the Selection Source to the Navisworks test object
                                                clashTest.SelectionA.Selection.CopyFrom(sels);
                                            }

                                            //If object B is an item from the model hierachy (and not a saved selection set) member
                                            if (B == null)
                                            {
                                                // The model node is put into a one-item collection
                                                // for side B.
                                                ModelItemCollection Item = new ModelItemCollection();
                                                Item.Add(MB.Model);
                                                clashTest.SelectionB.Selection.CopyFrom(Item);
                                            }
                                            //Else if object B is a Saved Selection Set
                                            else
                                            {
                                                //Create a SelectionSourceCollection to hold the saved selection source
                                                var sels = new SelectionSourceCollection();
                                                //add the current Selection Source of the selected Saved Selection Set to the SelectionSourceCollection
                                                sels.Add(Application.MainDocument.SelectionSets.CreateSelectionSource(B.Set));
                                                //Copy the Selection Source to the Navisworks test object
                                                clashTest.SelectionB.Selection.CopyFrom(sels);
                                            }

                                            //Set self intersect check on selection based on controls selection
                                            clashTest.SelectionA.SelfIntersect = (bool)tb_selfA.IsChecked;
                                            // Self-intersection for side B follows tb_selfB. An
                                            // indeterminate box throws and fails only this pair.
                                            clashTest.SelectionB.SelfIntersect = (bool)tb_selfB.IsChecked;

                                            //Select geometry types to include in the test from control stetings
                                            if (tb_surfacesB.IsChecked == true)
                                            {
                                                // Side B primitive-type combinations, matched
                                                // exactly as in the other branch.
                                                if (tb_linesB.IsChecked == false)
                                                {
                                                    if (tb_pointsB.IsChecked == false)
                                                    {
                                                        clashTest.SelectionB.PrimitiveTypes = PrimitiveTypes.Triangles;
                                                    }
                                                }
                                            }

                                            if (tb_surfacesB.IsChecked == false)
                                            {
                                                if (tb_linesB.IsChecked == true)
                                                {
                                                    if (tb_pointsB.IsChecked == false)
                                                    {
                                                        clashTest.SelectionB.PrimitiveTypes = PrimitiveTypes.Lines;
                                                    }
                                                }
                                            }

                                            if (tb_surfacesB.IsChecked == false)
                                            {
                                                if (tb_linesB.IsChecked == false)
                                                {
                                                    if (tb_pointsB.IsChecked == true)
                                                    {
                                                        clashTest.SelectionB.PrimitiveTypes = PrimitiveTypes.Points;
                                                    }
                                                }
                                            }

                                            if (tb_surfacesB.IsChecked == true)
                                            {
                                                if (tb_linesB.IsChecked == true)
                                                {
                                                    if (tb_pointsB.IsChecked == false)
                                                    {
                                                        clashTest.SelectionB.PrimitiveTypes = PrimitiveTypes.Triangles | PrimitiveTypes.Lines;
                                                    }
                                                }
                                            }

                                            if (tb_surfacesB.IsChecked == true)
                                            {
                                                if (tb_linesB.IsChecked == false)
                                                {
                                                    if (tb_pointsB.IsChecked == true)
                                                    {
                                                        clashTest.SelectionB.PrimitiveTypes = PrimitiveTypes.Triangles | PrimitiveTypes.Points;
                                                    }
                                                }
                                            }

                                            if (tb_surfacesB.IsChecked == false)
                                            {
                                                if (tb_linesB.IsChecked == true)
                                                {
                                                    if (tb_pointsB.IsChecked == true)
                                                    {
                                                        clashTest.SelectionB.PrimitiveTypes = PrimitiveTypes.Lines | PrimitiveTypes.Points;
                                                    }
                                                }
                                            }

                                            if (tb_surfacesB.IsChecked == true)
                                            {
                                                if (tb_linesB.IsChecked == true)
                                                {
                                                    if (tb_pointsB.IsChecked == true)
                                                    {
                                                        clashTest.SelectionB.PrimitiveTypes = PrimitiveTypes.Triangles | PrimitiveTypes.Lines | PrimitiveTypes.Points;
                                                    }
                                                }
                                            }


                                            // Side A primitive-type combinations, matched exactly
                                            // as in the other branch.
                                            if (tb_surfacesA.IsChecked == true)
                                            {
                                                if (tb_linesA.IsChecked == false)
                                                {
                                                    if (tb_pointsA.IsChecked == false)
                                                    {
                                                        clashTest.SelectionA.PrimitiveTypes = PrimitiveTypes.Triangles;
                                                    }
                                                }
                                            }

                                            if (tb_surfacesA.IsChecked == false)
                                            {
                                                if (tb_linesA.IsChecked == true)
                                                {
                                                    if (tb_pointsA.IsChecked == false)
                                                    {
                                                        clashTest.SelectionA.PrimitiveTypes = PrimitiveTypes.Lines;
                                                    }
                                                }
                                            }

                                            if (tb_surfacesA.IsChecked == false)
                                            {
                                                if (tb_linesA.IsChecked == false)
                                                {
                                                    if (tb_pointsA.IsChecked == true)
                                                    {
                                                        clashTest.SelectionA.PrimitiveTypes = PrimitiveTypes.Points;
                                                    }
                                                }
                                            }

                                            if (tb_surfacesA.IsChecked == true)
                                            {
                                                if (tb_linesA.IsChecked == true)
                                                {
                                                    if (tb_pointsA.IsChecked == false)
                                                    {
                                                        clashTest.SelectionA.PrimitiveTypes = PrimitiveTypes.Triangles | PrimitiveTypes.Lines;
                                                    }
                                                }
                                            }

                                            if (tb_surfacesA.IsChecked == true)
                                            {
                                                if (tb_linesA.IsChecked == false)
                                                {
                                                    if (tb_pointsA.IsChecked == true)
                                                    {
                                                        clashTest.SelectionA.PrimitiveTypes = PrimitiveTypes.Triangles | PrimitiveTypes.Points;
                                                    }
                                                }
                                            }

                                            if (tb_surfacesA.IsChecked == false)
                                            {
                                                if (tb_linesA.IsChecked == true)
                                                {
                                                    if (tb_pointsA.IsChecked == true)
                                                    {
                                                        clashTest.SelectionA.PrimitiveTypes = PrimitiveTypes.Lines | PrimitiveTypes.Points;
                                                    }
                                                }
                                            }

                                            if (tb_surfacesA.IsChecked == true)
                                            {
                                                if (tb_linesA.IsChecked == true)
                                                {
                                                    if (tb_pointsA.IsChecked == true)
                                                    {
                                                        clashTest.SelectionA.PrimitiveTypes = PrimitiveTypes.Triangles | PrimitiveTypes.Lines | PrimitiveTypes.Points;
                                                    }
                                                }
                                            }

                                            // Adds the test and advances the naming index, as in
                                            // the other branch.
                                            tests.TestsAddCopy(tests.Value.TestsRoot, clashTest);
                                            createdTests++;


                                        }


                                    }

                                }
                                // Reached only when nothing in the pair threw, including pairs
                                // skipped as duplicates, which commit a transaction that added
                                // nothing.
                                oTransaction.Commit();
                            }
                            catch (Exception ex)
                            {
                                // The pair is logged and its transaction is disposed without a
                                // commit, and the using block then disposes it again on exit.
                                ClashManager.LogError(ex);
                                //use this if an exception is thrown
                                oTransaction.Dispose();
                            }
                            finally
                            {
                                // Counted for every pair that was reached, whether it was created,
                                // skipped or failed, so progress reaches totalPairs unless the run
                                // was canceled.
                                progress.Report(
                                    ++processedPairs, totalPairs,
                                    "Building test pairs");
                            }
                        }
                    }
                    
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-pair handling, such as in the loop itself, so
                // the window still closes.
                ClashManager.LogError(ex);
            }
            // Closes after a full run, a canceled run or a logged error alike. Only the early
            // returns and an overflow in the pair count leave the window open.
            this.Close();
            }
        }
    }
}
