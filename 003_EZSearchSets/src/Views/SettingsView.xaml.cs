/*
 * Code-behind that only loads the markup for the Settings tab.
 */
using System.Windows.Controls;

namespace EZSearchSets.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
