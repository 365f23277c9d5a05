/*
 * Implements the dialog service with WPF message boxes, Win32 file dialogs, the WPF clipboard and
 * shell launches. When Owner is set, each message box and picker is parented to it so it stays
 * over the manager window. Both file pickers return null when the user cancels.
 */
using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;
using SELTELOR.ViewSheetManager.Core.Services;

namespace SELTELOR.ViewSheetManager.UI;

/// <summary>The manager's messages, file pickers and clipboard, shown over its window.</summary>
public sealed class WpfDialogService : IDialogService
{
    public Window? Owner { get; set; }

    public void ShowError(string title, string message) => Show(title, message, MessageBoxButton.OK, MessageBoxImage.Error);

    public void ShowInfo(string title, string message) => Show(title, message, MessageBoxButton.OK, MessageBoxImage.Information);

    public bool Confirm(string title, string message) =>
        Show(title, message, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;

    public void CopyToClipboard(string text) => Clipboard.SetText(text ?? string.Empty);

    /// <summary>
    /// Returns an empty string rather than null when the clipboard holds no text, so callers can
    /// parse the result without a null check.
    /// </summary>
    public string GetClipboardText() => Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty;

    public string PickFile(string title, string filter)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = filter };
        return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
    }

    public string PickSaveFile(string title, string filter, string defaultName)
    {
        var dialog = new SaveFileDialog { Title = title, Filter = filter, FileName = defaultName };
        return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// UseShellExecute has the shell open the path with its associated program instead of starting
    /// it as an executable.
    /// </summary>
    public void OpenFile(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    public void OpenFolder(string path)
    {
        // Creating the folder first, which does nothing when it exists, lets the shell open a
        // folder that was never written to.
        Directory.CreateDirectory(path);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    private MessageBoxResult Show(string title, string message, MessageBoxButton buttons, MessageBoxImage image) =>
        Owner == null ? MessageBox.Show(message, title, buttons, image) : MessageBox.Show(Owner, message, title, buttons, image);
}
