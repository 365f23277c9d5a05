/*
 * Adds one button per naming token to a panel. Clicking a button inserts the token in braces into
 * whichever given text box last had keyboard focus, replacing that box's selection. The first
 * field is the target until another field gains focus, and all handlers share the one captured
 * target variable.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace RenneMex.Clash_Detection.UI
{
    internal static class NamingTokenPicker
    {
        public static void Attach(Panel host, string[] tokens, params TextBox[] fields)
        {
            if (fields.Length == 0)
                throw new ArgumentException("Choose a template field for the token picker.");
            TextBox target = fields[0];
            foreach (TextBox field in fields)
                field.GotKeyboardFocus += (sender, args) => target = (TextBox)sender;
            // Counter and Count get fixed-width formats, so "Counter" becomes "{Counter:000}". Any
            // other token T becomes "{T}".
            foreach (string token in tokens.Select(token => token == "Counter" ? "{Counter:000}" : token == "Count" ? "{Count:00}" : "{" + token + "}"))
            {
                Button button = new Button
                {
                    Content = token,
                    ToolTip = "Insert " + token + " into the last selected name or folder field",
                    Style = (Style)host.FindResource("GhostButton"),
                    Margin = new Thickness(0, 0, 4, 4),
                    Padding = new Thickness(7, 3, 7, 3),
                    MinWidth = 0,
                    MinHeight = 26,
                    FontSize = 12,
                    Focusable = true,
                    IsTabStop = true
                };
                AutomationProperties.SetName(button, "Insert " + token);
                button.Click += (sender, args) => { if (target.IsEnabled && !target.IsReadOnly) Insert(target, token); };
                host.Children.Add(button);
            }
        }

        private static void Insert(TextBox field, string token)
        {
            int start = field.SelectionStart;
            int length = field.SelectionLength;
            // The selection is read before Focus and then restored, so the token lands where the
            // user left it. For example, with start 2, length 3 and a 9-character token, the text
            // at 2 to 5 is replaced and the caret moves to 11.
            field.Focus();
            field.Select(start, length);
            field.SelectedText = token;
            field.Select(start + token.Length, 0);
        }
    }
}
