/*
 * Code-behind that only loads the markup for the Generate tab.
 */
using System.Windows;
using System.Windows.Controls;

namespace EZSearchSets.Views
{
    public partial class GenerateView : UserControl
    {
        public GenerateView()
        {
            InitializeComponent();
        }
    }
}
