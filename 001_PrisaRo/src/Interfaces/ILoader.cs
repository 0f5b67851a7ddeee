namespace PrisaRo.Interfaces
{
    // Kann von outside der library gesetzt werden, @events. Hiermit wird dem Benutzer ein Loader angezeigt
    public interface ILoader
    {
        void SetMessage(string message);
        /// <summary>
        /// Progress is nullable; GetIsCanceled lets long tasks poll for a user cancel.
        /// </summary>
        void SetProgress(double? progress);
        double? GetProgress();
        void SetMessagePrefix(string messagePrefix);
        void SetMessageInfix(string messageInfix);
        bool GetIsCanceled();
    }
}
