/*
 * Shows each notification as a modal message box with an icon for its kind. A null caption falls
 * back to a text resource, and Confirm is true only when the user picks Yes.
 */
using System.Windows;

namespace MideVioronics.TinyCLR.Config
{
    public sealed class GuiNotifier : IUserNotifier
    {
        public void Info(string message, string caption = null)
        {
            MessageBox.Show(message, caption ?? Text.Text_Caption_Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        public void Warning(string message, string caption = null)
        {
            MessageBox.Show(message, caption ?? Text.Text_Caption_Warning, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        public void Error(string message, string caption = null)
        {
            MessageBox.Show(message, caption ?? Text.Text_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        public bool Confirm(string message, string caption = null)
        {
            // Confirm reuses the warning caption and icon, so a dismissed or No answer counts as a
            // refusal.
            return MessageBox.Show(message, caption ?? Text.Text_Caption_Warning, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes;
        }
    }
}
