// Test-only shim of a few WPF types (PresentationFramework is not on Linux): enough for the test host to load
// 002's pane class, whose static LogError and settings the add-in's services call. Nothing here draws or runs WPF.
namespace System.Windows.Controls
{
    public class UserControl { }
    public class ListBox { }
}

namespace System.Windows
{
    public struct GridLength { private double _value; private int _unit; }
}

namespace System.Windows.Markup
{
    public interface IStyleConnector { void Connect(int connectionId, object target); }
}
