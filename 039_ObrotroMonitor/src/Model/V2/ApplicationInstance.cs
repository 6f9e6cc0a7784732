#region

using System;

#endregion

namespace Obrotro.Monitor.Model.V2
{
    /// <summary>
    ///     This class represents a unique application instance
    /// </summary>
    public class ApplicationInstance : EntityBase
    {
        /// <summary>
        /// Application instance row, linked to its session by SessionKey rather than by a numeric
        /// id.
        /// </summary>
        public ApplicationInstance()
        {
            // 0 marks the row as unsaved. The identity column supplies the real value on insert.
            Id = 0; // Since this is an identity field 
        }

        /// <summary>
        ///     Unique id of application instance which auto increments
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        ///     Application id of the application this application instance is associated with.
        /// </summary>
        public Guid ApplicationId { get; set; }

        /// <summary>
        ///     Session key this this application instance is associated with.
        /// </summary>
        public Guid SessionKey { get; set; }

        /// <summary>
        ///     Start time of this application instance.
        /// </summary>
        public DateTime StartDate { get; set; }

        /// <summary>
        ///     End time of this application instance.
        /// </summary>
        public DateTime? EndDate { get; set; }

        /// <value>The application.</value>
        public Application Application { get; set; }

        /// <value>The session.</value>
        public Session Session { get; set; }
    }
}
