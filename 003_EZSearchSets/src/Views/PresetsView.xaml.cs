/*
 * Code-behind that only loads the markup for the Presets tab.
 */
using System.Windows.Controls;

namespace EZSearchSets.Views
{
    public partial class PresetsView : UserControl
    {
        public PresetsView()
        {
            InitializeComponent();
        }
    }
}
