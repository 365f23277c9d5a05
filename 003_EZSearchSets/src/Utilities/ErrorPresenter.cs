/*
 * Turns exceptions into message-box text. A UserFacingException's own message is shown as is. A
 * disposed-object error is explained as a model change. Anything else gets a generic note with the
 * log file path and the raw message. Info and Confirm use the same window title.
 */
using System;
using System.Windows;

namespace EZSearchSets.Utilities
{
    /// <summary>An exception whose message is safe to show to the user as-is.</summary>
    public sealed class UserFacingException : Exception
    {
        public UserFacingException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>Turns exceptions into calm, actionable messages.</summary>
    public static class ErrorPresenter
    {
        public const string Title = "EZ Search Sets";

        public static string ToFriendlyMessage(Exception ex)
        {
            // The checks run in this order, so a UserFacingException keeps its own message even
            // when it wraps an ObjectDisposedException.
            if (ex is UserFacingException uf) return uf.Message;
            if (ex is ObjectDisposedException)
                return "The model changed while EZ Search Sets was working (a file was opened, closed " +
                       "or refreshed). Please scan again.";
            return "Something went wrong. Details were written to:\n" + AppPaths.LogFile +
                   "\n\n" + ex.Message;
        }

        public static void Show(Exception ex)
        {
            // User-facing errors show the information icon; every other exception shows a warning
            // icon.
            MessageBox.Show(ToFriendlyMessage(ex), Title, MessageBoxButton.OK,
                ex is UserFacingException ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        public static void Info(string message)
        {
            MessageBox.Show(message, Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static bool Confirm(string message)
        {
            // Returns true only when the user chooses Yes.
            return MessageBox.Show(message, Title, MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes;
        }
    }
}
