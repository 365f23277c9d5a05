/*
 * Shows a window where the user picks one grid system of the open Navisworks document, checks
 * which of its levels to keep, and stores that choice in a levels table in the document database.
 * The constructor makes sure the table exists, fills the system list and builds an all-checked
 * level list for the first system. It then reads any saved rows and, if there are some, reselects
 * the saved system and checks only the saved level names. _hiddenLevel holds the names of the
 * currently checked levels: every level checkbox adds or removes its own name as it is toggled,
 * and the OK handler replaces all table rows with those names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Data;
using Autodesk.Navisworks.Api.DocumentParts;

namespace RenneMex.Clash_Detection.UI
{
    /// <summary>
    /// Interaction logic for LevelSelection.xaml
    /// </summary>
    public partial class LevelSelection : Window
    {

        #region Declarations and Definitions

        /// <summary>
        /// Maps each level display name to its absolute elevation for the selected system and is
        /// rebuilt on every fill. The value is level elevation plus the system origin Z; for
        /// example, origin Z 10.0 and level elevation 3.5 give 13.5. When two levels share a name,
        /// the first one read is kept.
        /// </summary>
        public Dictionary<string, double> d_Levels;
        /// <summary>
        /// Maps each grid system display name to its system; the keys are also the cb_system items,
        /// so the selected combo text is the lookup key. A repeated display name makes Add throw,
        /// and the catch in gridSystemPopulate logs it before ItemsSource is set.
        /// </summary>
        public Dictionary<string, GridSystem> d_System;
        /// <summary>
        /// Holds the names of the checked levels, which Button_Click writes to the table.
        /// </summary>
        private List<string> _hiddenLevel = new List<string>();
        #endregion

        #region Other Functions


        /// <summary>
        /// Constructor
        /// </summary>
        public LevelSelection()
        {
            RenneMex.UI.AppearanceResources.EnsureLoaded();
            InitializeComponent();
            this.Height = 500;
            this.Width = 400;
            // The table is created before QueryTableLevels reads it. gridSystemPopulate must run
            // before the query, because the query picks its system from cb_system's items and
            // overrides the all-checked list built here.
            createDBTableLevels();
            gridSystemPopulate();
            QueryTableLevels();
        }

        /// <summary>
        /// Method to populate Systems in comboBox "grid system"
        /// </summary>
        private void gridSystemPopulate()
        {
            try
            {
                DocumentGrids lvls = Autodesk.Navisworks.Api.Application.MainDocument.Grids;
                if (lvls != null)
                {
                    d_System = new Dictionary<String, GridSystem>();
                    foreach (var gs in lvls.Systems)
                    {
                        this.d_System.Add(gs.DisplayName, gs);
                    }
                    cb_system.ItemsSource = d_System.Keys;
                    // Selecting the first system gives fillInitialLevel a SelectedItem to build
                    // from.
                    cb_system.SelectedIndex = 0;
                    fillInitialLevel();
                }
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }
        }

        /// <summary>
        /// Event function when dropdown in grid systems is being closed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cb_system_DropDownClosed(object sender, EventArgs e)
        {
            try
            {
                // DropDownClosed fires even when the user closes the list without picking a new
                // system, so any close rebuilds the list with every level checked and drops the
                // user's earlier choices.
                if (cb_system.SelectedIndex != -1)
                {
                    cb_selectall.IsChecked = true;
                    this.levelItems.Items.Clear();
                    // Checking select-all above can check the old boxes and add their names;
                    // clearing here discards those names before the new list is built.
                    _hiddenLevel.Clear();
                    this.d_Levels = new Dictionary<string, double>();
                    GridSystem group = d_System[cb_system.SelectedItem.ToString()];
                    if (group != null)
                    {
                        GridLevelCollection lvls = group.Levels;
                        double origin = group.Origin.Z;
                        foreach (GridLevel lvl in lvls)
                        {
                            // A repeated level name keeps only its first elevation and gets a
                            // single checkbox.
                            if (!d_Levels.ContainsKey(lvl.DisplayName))
                            {
                                d_Levels.Add(lvl.DisplayName, lvl.Elevation + origin);
                                _hiddenLevel.Add(lvl.DisplayName);
                            }
                        }
                        
                        // Every name was just added above, so every new box starts checked.
                        HashSet<string> myHashSet = new HashSet<string>(_hiddenLevel);

                        // Boxes are listed from lowest to highest absolute elevation; for example,
                        // 13.5 comes before 20.0.
                        foreach (KeyValuePair<string, double> s in d_Levels.OrderBy(x => x.Value))
                        {
                            // A fresh local per iteration lets each handler below capture its own
                            // level name.
                            var content = s.Key;
                            CheckBox cb = new CheckBox
                            {
                                Content = content,
                                IsChecked = myHashSet.Contains(content) // ✅ More efficient lookup
                            };

                            // The handlers are attached after IsChecked is set, so the initial
                            // state does not add the name a second time.
                            cb.Checked += (src, ev) => _hiddenLevel.Add(content);
                            cb.Unchecked += (src, ev) => _hiddenLevel.Remove(content);
                            cb.Margin = new Thickness(8, 3, 8, 3);
                            this.levelItems.Items.Add(cb);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }
        }

        /// <summary>
        /// Method to get initial fill levels from grid system on window load, with all checkboxes selected
        /// </summary>
        private void fillInitialLevel()
        {
            try
            {
                cb_selectall.IsChecked = true;
                this.levelItems.Items.Clear();
                _hiddenLevel.Clear();
                this.d_Levels = new Dictionary<string, double>();
                // Unlike the dropdown handler, this does not test SelectedIndex. If nothing is
                // selected, SelectedItem is null, the ToString call throws, and the catch logs it.
                GridSystem group = d_System[cb_system.SelectedItem.ToString()];
                if (group != null)
                {
                    GridLevelCollection lvls = group.Levels;
                    double origin = group.Origin.Z;
                    foreach (GridLevel lvl in lvls)
                    {
                        if (!d_Levels.ContainsKey(lvl.DisplayName))
                        {
                            d_Levels.Add(lvl.DisplayName, lvl.Elevation + origin);
                            _hiddenLevel.Add(lvl.DisplayName);
                        }
                    }

                    HashSet<string> myHashSet = new HashSet<string>(_hiddenLevel);

                    foreach (KeyValuePair<string, double> s in d_Levels.OrderBy(x => x.Value))
                    {
                        var content = s.Key;
                        CheckBox cb = new CheckBox
                        {
                            Content = content,
                            IsChecked = myHashSet.Contains(content) // ✅ More efficient lookup
                        };

                        cb.Checked += (sender, ev) => _hiddenLevel.Add(content);
                        cb.Unchecked += (sender, ev) => _hiddenLevel.Remove(content);
                        cb.Margin = new Thickness(8, 3, 8, 3);
                        this.levelItems.Items.Add(cb);
                    }
                }
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }
        }

        /// <summary>
        /// Method to fill levels of the selected grid system using the saved selection
        /// </summary>
        private void fillLevels()
        {
            try
            {
                if (cb_system.SelectedIndex != -1)
                {
                    cb_selectall.IsChecked = true;
                    this.levelItems.Items.Clear();
                    // _hiddenLevel is not cleared here, because it holds the saved names that
                    // QueryTableLevels just loaded.
                    this.d_Levels = new Dictionary<string, double>();
                    GridSystem group = d_System[cb_system.SelectedItem.ToString()];
                    if (group != null)
                    {
                        GridLevelCollection lvls = group.Levels;
                        double origin = group.Origin.Z;
                        foreach (GridLevel lvl in lvls)
                        {
                            if (!d_Levels.ContainsKey(lvl.DisplayName))
                            {
                                d_Levels.Add(lvl.DisplayName, lvl.Elevation + origin);
                            }
                        }

                        // A box starts checked only if its name was saved. Saved names that are
                        // not levels of this system stay in the list without a box, and
                        // Button_Click does not write them again because it writes only d_Levels
                        // keys.
                        HashSet<string> myHashSet = new HashSet<string>(_hiddenLevel);

                        foreach (KeyValuePair<string, double> s in d_Levels.OrderBy(x => x.Value))
                        {
                            var content = s.Key;
                            CheckBox cb = new CheckBox
                            {
                                Content = content,
                                IsChecked = myHashSet.Contains(content) // ✅ More efficient lookup
                            };

                            cb.Checked += (sender, e) => _hiddenLevel.Add(content);
                            cb.Unchecked += (sender, e) => _hiddenLevel.Remove(content);
                            cb.Margin = new Thickness(8, 3, 8, 3);
                            this.levelItems.Items.Add(cb);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }
        }
        #endregion

        #region Events

        /// <summary>
        /// Select All Checkbox Checked event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // levelItems can still be null if this handler runs while the XAML is loading.
                if (this.levelItems != null)
                {
                    var checkBoxes = this.levelItems.Items.OfType<CheckBox>();
                    if (checkBoxes != null)
                    {
                        foreach (CheckBox cb in checkBoxes)
                        {
                            // A box raises its Checked handler only if it was unchecked, so only
                            // names not already in _hiddenLevel are added.
                            cb.IsChecked = true;
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }

        }

        /// <summary>
        /// Select All Checkbox unchecked event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.levelItems != null)
                {
                    var checkBoxes = this.levelItems.Items.OfType<CheckBox>();
                    if (checkBoxes != null)
                    {
                        foreach (CheckBox cb in checkBoxes)
                        {
                            // Each box that was checked raises Unchecked, which removes its name
                            // from _hiddenLevel.
                            cb.IsChecked = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }

        }


        /// <summary>
        /// OK button click event
        /// Save Grid System and Hidden Level Key in the Data Table
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (cb_system.SelectedIndex != -1)
                {
                    // All old rows are deleted first, so the table holds only this save. Each
                    // helper catches its own errors, so a failed delete does not stop the inserts.
                    this.RemoveALLRows();
                    GridSystem group = this.d_System[this.cb_system.SelectedItem.ToString()];
                    // Rows are inserted in dictionary order, not elevation order. Every row gets
                    // the same system name, so QueryTableLevels only needs the first one.
                    foreach (string key in d_Levels.Keys)
                    {
                        if (_hiddenLevel.Contains(key))
                        {
                            // The third column receives the system display name, which
                            // QueryTableLevels later matches against the combo items.
                            this.AddRowLevels(key, this.d_Levels[key], group.DisplayName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }
            // The window closes whether or not saving succeeded.
            this.Close();
        }


        /// <summary>
        /// Creating the level table in the document database
        /// </summary>
        private void createDBTableLevels()
        {
            try
            {
                // For a document with no file name, a message is shown and no table is created.
                if (Autodesk.Navisworks.Api.Application.MainDocument.FileName != "")
                {
                    DocumentDatabase database = Autodesk.Navisworks.Api.Application.MainDocument.Database;
                    using (var transaction = database.BeginTransaction(DatabaseChangedAction.Reset))
                    {
                        var cmd = transaction.Connection.CreateCommand();
                        // IF NOT EXISTS keeps the rows already saved each time the window opens.
                        cmd.CommandText = "CREATE TABLE IF NOT EXISTS levels(display_name TEXT, elevation DOUBLE, system_guid TEXT)";
                        cmd.ExecuteNonQuery();
                        transaction.Commit();
                    }
                }
                else
                {
                    MessageBox.Show("Navisworks model needs to be saved before using this feature.");
                }
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }
        }

        /// <summary>
        /// Add row in a constructed level table
        /// </summary>
        /// <param name="name"></param>
        /// <param name="elevation"></param>
        /// <param name="guid"></param>
        private void AddRowLevels(string name, double elevation, string guid)
        {
            try
            {
                DocumentDatabase database = Autodesk.Navisworks.Api.Application.MainDocument.Database;
                // Each row is written and committed in its own transaction.
                using (var transaction = database.BeginTransaction(DatabaseChangedAction.Edited))
                {
                    var cmd = transaction.Connection.CreateCommand();

                    // The values are passed as parameters rather than joined into the SQL text, so
                    // a level name containing quotes is stored as it is.
                    cmd.Parameters.AddWithValue("@p1", name);
                    cmd.Parameters.AddWithValue("@p2", elevation);
                    cmd.Parameters.AddWithValue("@p3", guid);
                    cmd.CommandText = "INSERT INTO levels(display_name, elevation, system_guid) VALUES(@p1, @p2, @p3);";
                    cmd.ExecuteNonQuery();
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }
        }

        /// <summary>
        /// Remove all rows in the level table before saving the selection
        /// </summary>
        private void RemoveALLRows()
        {
            try
            {
                DocumentDatabase database = Autodesk.Navisworks.Api.Application.MainDocument.Database;
                using (var transaction = database.BeginTransaction(DatabaseChangedAction.Edited))
                {
                    var cmd = transaction.Connection.CreateCommand();

                    // This empties the whole table, whichever system the rows belong to.
                    cmd.CommandText = "DELETE FROM levels";
                    cmd.ExecuteNonQuery();
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }
        }

        /// <summary>
        /// Query the levels table
        /// </summary>
        private void QueryTableLevels()
        {
            try
            {
                DocumentDatabase database = Autodesk.Navisworks.Api.Application.MainDocument.Database;
                NavisworksDataAdapter da = new NavisworksDataAdapter("SELECT display_name, elevation, system_guid  FROM levels", database.Value);
                DataTable dt = new DataTable();
                // Fills a DataTable with every saved row, one row per checked level.
                da.Fill(dt);
                // When saved rows exist, the list is cleared so the saved names replace the
                // all-checked set that fillInitialLevel just built.
                if (dt.Rows.Count > 0)
                {
                    _hiddenLevel.Clear();
                }
                // The system is taken from the first row only, because Button_Click writes the
                // same system name on every row.
                string guid = null;
                foreach (DataRow dr in dt.Rows)
                {
                    _hiddenLevel.Add(dr["display_name"].ToString());
                    if (guid == null)
                    {
                        guid = dr["system_guid"].ToString();
                    }
                }
                if (dt.Rows.Count > 0)
                {
                    // This compares the saved name with each combo item; if none matches, the
                    // first system selected by gridSystemPopulate stays selected.
                    foreach (string item in cb_system.Items)
                    {
                        if (item == guid)
                        {
                            cb_system.SelectedItem = item;
                            break;
                        }
                    }
                    // Rebuilds the boxes for the chosen system with only the saved names checked.
                    // For example, saved rows L1 and L3 for system A show all of A's levels, with
                    // only L1 and L3 checked. With no rows, the all-checked list from
                    // fillInitialLevel stays.
                    fillLevels();
                }

            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
            }
        }

        /// <summary>
        /// Event button for clash level selection cancel button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Cancel closes the window without touching the table, so the previous save remains.
            this.Close();
        }
        #endregion
    }
}
