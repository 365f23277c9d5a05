/*
 * Puts user dialogs, clipboard text, file pickers and opening files or folders behind one
 * interface, so code using it does not depend on a particular UI.
 */
namespace SELTELOR.ViewSheetManager.Core.Services;

public interface IDialogService
{
    // Diagnostics
    void ShowError(string title, string message);
    void ShowInfo(string title, string message);

    // Confirmations and clipboard
    bool Confirm(string title, string message);
    void CopyToClipboard(string text);
    string GetClipboardText();

    // File/folder pickers
    string PickFile(string title, string filter);
    string PickSaveFile(string title, string filter, string defaultName);

    // Open
    void OpenFile(string path);
    void OpenFolder(string path);
}
