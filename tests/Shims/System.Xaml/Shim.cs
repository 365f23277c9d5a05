// Test-only shim of the XAML connector interface (System.Xaml is not on Linux), for loading 002's pane class.
namespace System.Windows.Markup
{
    public interface IComponentConnector
    {
        void InitializeComponent();
        void Connect(int connectionId, object target);
    }
}
