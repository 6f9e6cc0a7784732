using System;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// This class helps create application instance for a given application and a session.   
    /// </summary>
    public  static class ApplicationHelper
    {
        /// <summary>
        /// The start time is stored in UTC; the entity is added to the context but not saved, so
        /// the caller must save.
        /// </summary>
        public static ApplicationInstance CreateApplicationInstance(DatabaseContext context, Guid applicationId, Guid sessionKey, DateTime startTime)
        {
            ApplicationInstance instance = context.ApplicationInstances.Create();
            instance.ApplicationId = applicationId;
            instance.SessionKey = sessionKey;
            instance.StartDate = startTime.ToUniversalTime();
            instance= context.ApplicationInstances.Add(instance);
            return instance;
        }
    }
}
