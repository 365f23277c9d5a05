/*
 * Shows a help window that loads the shared appearance resources before building its content, and
 * closes on its button.
 */
using System.Windows;

namespace RenneMex.Clash_Detection.UI
{
    public partial class ACCHelp : Window
    {
        public ACCHelp()
        {
            RenneMex.UI.AppearanceResources.EnsureLoaded();
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
