namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// Adds Session and Machine navigations to the bulk insert shape.
    /// </summary>
    public class ApplicationError: ApplicationErrorBulkInsertModel
    {
        #region Public Properties

        /// <summary>
        /// Virtual property Session.
        /// </summary>
        public virtual Session Session { get; set; }

        /// <summary>
        /// Virtual property Machine.
        /// </summary>
        public virtual Machine Machine { get; set; }
        #endregion
    }
}
