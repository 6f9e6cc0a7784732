/*
 * Declares grouping and load-index enums and a disposable data-access contract for saving, adding,
 * deleting and querying entities, including detached instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.Monitor.Repository.VShared
{
    public enum GroupByInterval
    {
        None,
        TimeOfDay,
        DayOfWeek,
        Month,
        Year
    }

    public enum LoadIndexType
    {
        EffectiveLoadIndex,
        Cpu,
        Memory,
        SessionCount,
        Disk,
        Network,
        /// <summary>
        /// Cpu and CPU are separate members with different values, so one cannot stand in for the
        /// other.
        /// </summary>
        CPU,
    }

    public interface IRepository : IDisposable
    {
        int SaveChanges();

        /// <summary>
        /// Overload that takes a retry count for the save.
        /// </summary>
        int SaveChanges(int retryCount);

        void Save(object instance);

        void Add(object instance);

        void Delete<T>(T instance) where T : class;

        T GetById<T>(object id) where T : class;

        IQueryable<T> GetAll<T>() where T : class;

        IList<T> GetAllList<T>() where T : class;

        void AddDetached(object instance);

        void UpdateDetached(object instance);        
    }
}
