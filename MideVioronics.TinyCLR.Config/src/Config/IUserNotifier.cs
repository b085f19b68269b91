/*
 * Declares the messages config code can show the user: three severity levels and a yes/no
 * confirmation.
 */
namespace MideVioronics.TinyCLR.Config
{
    public interface IUserNotifier
    {
        void Info(string message, string caption = null);
        void Warning(string message, string caption = null);
        void Error(string message, string caption = null);

        /// <summary>
        /// Only member that returns a result, so callers can branch on the user's reply.
        /// </summary>
        bool Confirm(string message, string caption = null);
    }
}
