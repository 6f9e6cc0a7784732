/*
 * Describes applications as data records keyed by Id for WCF Data Services, with state and counts
 * of VDAs, faults, errors and sessions. AppDashboardDetails adds the number of probe runs and how
 * many passed and failed.
 */
using Obrotro.Monitor.Model.Enums;
using System;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
    [DataServiceKey("Id")]
    public class AppDetails
    {
        #region Properties

        public AppDetails()
        {

        }

        public Guid Id { get; set; }
        public string Name { get; set; }

        private ApplicationState State { get; set; }

        /// <summary>
        /// Exposes the private enum State as an int, casting both ways. An int with no matching
        /// ApplicationState member is still stored without a check.
        /// </summary>
        public int AppState
        {
            get { return (int)State; }
            set { State = (ApplicationState)value; }
        }

        public int VdaCount { get; set; }

        public int FaultCount { get; set; }

        public int ErrorCount { get; set; }

        public int SessionCount { get; set; }

        #endregion
    }

    public class AppDashboardDetails : AppDetails
    {
        public AppDashboardDetails()
        {

        }
        public int NumberofProbeRuns { get; set; }
        public int PassedProbeRuns { get; set; }
        public int FailedProbeRuns { get; set; }

    }
}
