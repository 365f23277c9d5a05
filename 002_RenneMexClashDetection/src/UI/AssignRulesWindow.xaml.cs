/*
 * Lets the user edit an ordered list of assignment rules in a grid, move or remove rules, and
 * close with Save, Save & Apply or Cancel. The constructor copies the given rules into an
 * observable collection bound to the grid and fills the set and assignee dropdown columns. Both
 * save buttons commit the pending row edit before setting DialogResult. After the dialog returns,
 * the caller reads Rules, ApplyRequested, OnlyUnassigned and ApplyAfterRun.
 */
using RenneMex.Clash_Detection.Support_Classes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RenneMex.Clash_Detection.UI
{
    /// <summary>
    /// Editor for the conflict-set assignment rules.
    /// </summary>
    public partial class AssignRulesWindow : Window
    {
        public const string AfterRunSettingKey = "auto_assign_after_run";
        private readonly ObservableCollection<AssignRule> _rules;

        /// <summary>True when the user chose 'Save & Apply'.</summary>
        public bool ApplyRequested { get; private set; }

        /// <summary>True when new results already assigned should be skipped.</summary>
        public bool OnlyUnassigned => cb_onlyUnassigned.IsChecked == true;

        /// <summary>The complete rules; run after the dialog closes.</summary>
        public List<AssignRule> Rules => _rules.Where(r => r.IsComplete).ToList();

        /// <summary>
        /// Creates the editor. setPaths / assignees feed the dropdowns.
        /// </summary>
        public AssignRulesWindow(IEnumerable<AssignRule> rules, IList<string> setPaths, IList<string> assignees, bool applyAfterRun)
        {
            RenneMex.UI.AppearanceResources.EnsureLoaded();
            InitializeComponent();

            _rules = new ObservableCollection<AssignRule>(rules);
            // The set choices are the given paths plus any set names the rules already use, so an
            // existing rule's value still shows. Union drops duplicates.
            col_set.ItemsSource = setPaths.Union(_rules
                .Select(r => r.SetName).Where(s => !string.IsNullOrEmpty(s))).ToList();
            col_assignee.ItemsSource = assignees;
            dg_rules.ItemsSource = _rules;
            cb_afterRun.IsChecked = applyAfterRun;
        }

        public bool ApplyAfterRun => cb_afterRun.IsChecked == true;

        private void Move(int delta)
        {
            if (!(dg_rules.SelectedItem is AssignRule rule)) return;
            int from = _rules.IndexOf(rule);
            int to = from + delta;
            // from is -1 when the selection isn't in the collection. With 3 rules, moving the last
            // one down gives to = 3, which is ignored.
            if (from < 0 || to < 0 || to >= _rules.Count) return;
            _rules.Move(from, to);
            // Reselects the moved rule so repeated Up or Down clicks keep acting on it.
            dg_rules.SelectedItem = rule;
        }

        private void btn_Up_Click(object sender, RoutedEventArgs e) => Move(-1);

        private void btn_Down_Click(object sender, RoutedEventArgs e) => Move(1);

        private void btn_Remove_Click(object sender, RoutedEventArgs e)
        {
            if (dg_rules.SelectedItem is AssignRule rule) _rules.Remove(rule);
        }

        /// <summary>
        /// Without this, a value still being edited in the current row would be left out of Rules.
        /// </summary>
        private bool CommitEdits() => dg_rules.CommitEdit(DataGridEditingUnit.Row, true);

        private void btn_Save_Click(object sender, RoutedEventArgs e)
        {
            CommitEdits();
            DialogResult = true;
        }

        private void btn_Apply_Click(object sender, RoutedEventArgs e)
        {
            CommitEdits();
            ApplyRequested = true;
            DialogResult = true;
        }

        private void btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
