/*
 * Code-behind for a WPF user control that exposes a bindable Options value and opens a row
 * button's context menu under that button on click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SELTELOR.ViewSheetManager.UI.Controls;

public partial class CreatorFrame : UserControl
{
    /// <summary>
    /// 3-dot kebab click. Opens the button's context menu below it,
    /// shifted down by 6 px.
    /// </summary>
    private void OnRowOptions(object sender, RoutedEventArgs e)
    {
        var button = (Button) sender;
        // Placement is measured against PlacementTarget, so this anchors the menu to the clicked
        // button.
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.Placement = PlacementMode.Bottom;
        button.ContextMenu.VerticalOffset = 6;
        // Opening comes last so the placement settings above apply.
        button.ContextMenu.IsOpen = true;
    }

    /// <summary>
    /// Registered without metadata, so Options defaults to null.
    /// </summary>
    public static readonly DependencyProperty OptionsProperty =
        DependencyProperty.Register(nameof(Options), typeof(object), typeof(CreatorFrame));

    public CreatorFrame()
    {
        InitializeComponent();
    }

    public object Options
    {
        get => GetValue(OptionsProperty);
        set => SetValue(OptionsProperty, value);
    }
}
