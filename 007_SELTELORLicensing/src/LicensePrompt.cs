/*
 * Decides whether a plugin may open and explains in dialogs why it may not. The entitlement check
 * first tries the current license, then a forced refresh when a sign-in is saved, and only then
 * asks before starting a browser sign-in in a modal waiting window. A second path explains access
 * that has already stopped, telling signed-out apart from lapsed and from other endings.
 * SignInWindow starts the sign-in once it has loaded and closes itself when it finishes; its
 * cancel button and its closing both cancel one shared token. Where a pricing address is set, the
 * no-access messages offer to open it in the default browser.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SELTELOR.Licensing.Internal;
using SELTELOR.Licensing.Ui;

namespace SELTELOR.Licensing
{
    /// <summary>
    /// What each plugin calls before it opens. Until the person is signed in and licensed, no plugin window opens.
    /// </summary>
    public static class LicensePrompt
    {
        /// <summary>
        /// Returns true when the plugin should continue. Network trouble, a declined sign in or no access
        /// all return false.
        /// </summary>
        public static bool EnsureEntitled(string productId, string productName)
        {
            // Keeping the registration out of the core means each path that returns true from the
            // core registers, and no path that returns false does.
            bool entitled = EnsureEntitledCore(productId, productName);
            // Once the person is entitled, register for the update notice.
            if (entitled) UpdateNotice.Register();
            return entitled;
        }

        private static bool EnsureEntitledCore(string productId, string productName)
        {
            // When this passes, no dialog is shown and no network call is made.
            if (LicenseManager.IsEntitled(productId)) return true;

            // A saved sign-in might be out of date, so check with the service once before offering to
            // open a browser.
            if (LicenseManager.IsSignedIn)
            {
                // The async refresh runs on a thread-pool thread and the caller blocks on it, so
                // continuations that capture the caller's context never wait on this blocked
                // thread.
                LicenseInfo fresh = System.Threading.Tasks.Task.Run(() => LicenseManager.RefreshAsync()).GetAwaiter().GetResult();
                if (fresh.Has(productId)) return true;
                // A refresh that still knows the account but lacks the product, such as Active
                // without it or Expired, is explained and ends here. Only a NotSignedIn result
                // falls through to the sign-in offer.
                if (fresh.Status != LicenseStatus.NotSignedIn)
                {
                    ExplainNoAccess(productName, fresh);
                    return false;
                }
            }

            // Open the browser only after the person agrees.
            bool tryIt = EzDialog.Show(productName, "Sign in to use " + productName,
                productName + " needs an EZ VDC account. New accounts start with a free trial on their first " +
                "computer.\n\nYour web browser will open so you can sign in or create an account.",
                "Sign in", "Not now");
            // Declining ends the check with no further dialog.
            if (!tryIt) return false;

            var win = new SignInWindow(productName);
            // ShowDialog blocks until the window closes, either by itself after sign-in completes
            // or through Cancel or the title bar.
            win.ShowDialog();

            SignInResult result = win.Result;
            // Closing the window returns from ShowDialog before OnLoaded has stored a result, so a
            // null result is reported as a cancel.
            if (result == null || !result.Success)
            {
                EzDialog.Show(productName, "Sign-in did not finish",
                    result == null ? "Sign-in was canceled." : result.Message, "OK");
                return false;
            }

            // A finished sign-in can still lack this product, so the new license is checked too.
            if (result.License.Has(productId)) return true;

            // TrialUnavailable switches the message from plain no access to the trial-already-used
            // wording.
            ExplainNoAccess(productName, result.License, result.TrialUnavailable);
            return false;
        }

        /// <summary>
        /// Says the license has ended and offers the plans, without asking the person to sign in first.
        /// </summary>
        public static void NotifyAccessEnded(string productName)
        {
            // The current license is used as it stands, with no refresh and no sign-in.
            LicenseInfo license = LicenseManager.Current;

            // Signed out is not the same as out of access. Say which it is.
            if (license.Status == LicenseStatus.NotSignedIn)
            {
                EzDialog.Show(productName, productName + " is signed out",
                    "This computer is no longer linked to an EZ VDC account, so " + productName + " has stopped." +
                    "\n\nUse any EZ VDC tool to sign in again.", "OK");
                return;
            }

            // A lapsed license already has a clear explanation. Reuse it.
            if (license.Status == LicenseStatus.Expired)
            {
                ExplainNoAccess(productName, license);
                return;
            }

            string pricingUrl = LicenseManager.PricingUrl;
            // Without a pricing address there is nothing to open, so only an OK button is offered.
            if (string.IsNullOrEmpty(pricingUrl))
            {
                EzDialog.Show(productName, productName + " has stopped",
                    "Your subscription, free trial or access for this tool has ended, so it has stopped." +
                    " Work you already saved in the model is not affected.\n\nChoose a plan to keep using it.",
                    "OK");
                return;
            }

            bool open = EzDialog.Show(productName, productName + " has stopped",
                "Your subscription, free trial or access for this tool has ended, so it has stopped." +
                " Work you already saved in the model is not affected.\n\nChoose a plan to keep using it.",
                "See plans", "Close");
            if (open)
            {
                try
                {
                    // UseShellExecute hands the address to the shell, which opens it in the
                    // default browser rather than running it as a program.
                    var psi = new System.Diagnostics.ProcessStartInfo(pricingUrl) { UseShellExecute = true };
                    // The using block releases the process handle at once, and a null return from
                    // Start passes through it harmlessly.
                    using (System.Diagnostics.Process.Start(psi)) { }
                }
                catch (Exception) { }
            }
        }

        private static void ExplainNoAccess(string productName, LicenseInfo license, bool trialUnavailable = false)
        {
            // Expired always gets the offline wording, whatever trialUnavailable says.
            if (license.Status == LicenseStatus.Expired)
            {
                EzDialog.Show(productName, "Connect to the internet",
                    "Your license could not be renewed because this computer has been offline for more than 7 days.\n\nConnect to the internet and try again.",
                    "OK");
                return;
            }

            string heading = trialUnavailable ? "Free trial already used on this computer"
                                              : "No access to " + productName;
            string detail = trialUnavailable
                ? "This computer has already used the EZ VDC free trial with another account, so this account starts without a trial.\n\nChoose a plan to use " + productName + "."
                : "Your account does not include " + productName + ", or your free trial has ended.";

            string pricingUrl = LicenseManager.PricingUrl;
            if (string.IsNullOrEmpty(pricingUrl))
            {
                EzDialog.Show(productName, heading, detail, "OK");
                return;
            }

            // True means See plans was chosen.
            bool open = EzDialog.Show(productName, heading, detail, "See plans", "Close");
            if (open)
            {
                try
                {
                    var psi = new System.Diagnostics.ProcessStartInfo(pricingUrl) { UseShellExecute = true };
                    using (System.Diagnostics.Process.Start(psi)) { }
                }
                catch (Exception) { }
            }
        }
    }

    /// <summary>Waits for the browser step, then closes with the result.</summary>
    internal sealed class SignInWindow : BrandedWindow
    {
        /// <summary>
        /// Stays null until SignInAsync finishes or fails while the window is still open.
        /// </summary>
        public SignInResult Result { get; private set; }

        /// <summary>
        /// Set on Closed so OnLoaded does not call Close on a window that is already closed.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Cancelled by the button and again on Closed, so a pending sign-in gets the stop request
        /// either way.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource _cancel = new System.Threading.CancellationTokenSource();

        public SignInWindow(string productName) : base(productName)
        {
            Body.Children.Add(Heading("Finish signing in in your browser"));
            Body.Children.Add(Paragraph(
                "Your web browser has opened the EZ VDC website. Sign in, then confirm linking this " +
                "computer.\n\nThis window closes by itself when you are done."));

            Body.Children.Add(new ProgressBar
            {
                IsIndeterminate = true, Height = 4,
                Margin = new Thickness(0, 16, 0, 0),
                Foreground = Colors.Orange,
                Background = Colors.Border,
                BorderThickness = new Thickness(0)
            });

            // With IsCancel set, Esc also triggers this button and it closes the modal window.
            Button cancel = AddButton("Cancel", false);
            cancel.IsCancel = true;
            cancel.Click += (s, e) => _cancel.Cancel();

            // The sign-in starts only after the window is shown, so the waiting message is on
            // screen while the browser step runs.
            Loaded += OnLoaded;
            Closed += (s, e) => { _closed = true; _cancel.Cancel(); };
        }

        /// <summary>
        /// This is an async void handler, so every exception is caught here; otherwise it would
        /// escape to the dispatcher.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Result = await LicenseManager.SignInAsync(_cancel.Token);
            }
            catch (Exception ex)
            {
                // Failures, including a cancelled token, become a failed result. If the window has
                // already closed, EnsureEntitledCore has already read null.
                Result = SignInResult.Fail(ex.Message);
            }

            if (!_closed) Close();
        }
    }
}
