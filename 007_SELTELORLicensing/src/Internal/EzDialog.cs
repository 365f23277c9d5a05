namespace SELTELOR.Licensing.Internal
{
    /// <summary>A branded message with one or two buttons.</summary>
    internal static class EzDialog
    {
        /// <summary>Shows the message modally; true when the person chose the primary button.</summary>
        public static bool Show(string productName, string heading, string message, string primary, string secondary = null)
        {
            var window = new BrandedWindow(productName);
            window.Body.Children.Add(window.Heading(heading));
            window.Body.Children.Add(window.Paragraph(message));

            bool chosen = false;
            var first = window.AddButton(primary, true);
            first.IsDefault = true;
            first.Click += (s, e) => { chosen = true; window.Close(); };
            if (secondary != null)
            {
                var second = window.AddButton(secondary, false);
                second.IsCancel = true;
                second.Click += (s, e) => window.Close();
            }

            window.ShowDialog();
            return chosen;
        }
    }
}
