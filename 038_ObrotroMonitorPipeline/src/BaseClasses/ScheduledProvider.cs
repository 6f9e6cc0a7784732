namespace Obrotro.Monitor.Pipeline.BaseClasses
{
    using System;
    using System.Globalization;
    using System.Threading;

    /// <summary>
    /// Base class for providers polling data on a timer basis.
    /// </summary>
    [CLSCompliant(false)]
    public abstract class ScheduledProvider : Provider, IDisposable
    {
        #region Constants
        /// <summary>
        /// The default poll period is 5 minutes.
        /// </summary>
        private const int DefaultNextCollectionOffset = 5;
        #endregion

        #region Data Members

        private TimeSpan schedulePeriod = new TimeSpan(0, DefaultNextCollectionOffset, 0);
        private Timer timer;
        private bool isStarted;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ScheduledProvider"/> class.
        /// </summary>
        protected ScheduledProvider()
            : base()
        {
        }

        /// <summary>
        /// Gets or sets the duration of the timer.
        /// </summary>
        /// <value>The period between polls.</value>
        public virtual TimeSpan SchedulePeriod
        {
            get
            {
                return this.schedulePeriod;
            }

            set
            {
                this.schedulePeriod = value;
                if (this.timer != null && this.isStarted)
                {
                    // Changing the period while the provider is running fires a poll immediately.
                    this.timer.Change(new TimeSpan(0), value);
                }
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // This flag is separate from the base class's own disposal flag, and the override does
            // not call base.Dispose.
            if (!this.isDisposed)
            {
                if (disposing && this.timer != null)
                {
                    this.timer.Dispose();
                }

                this.isDisposed = true;
            }
        }

        /// <summary>
        /// Starts the data monitor.
        /// </summary>
        public override void StartDataMonitor()
        {
            this.MessageLogger("Starting provider '{0}'.", this.Name);
            this.isStarted = true;
            this.InitTimer();
            this.MessageLogger("Provider '{0}' successfully started.", this.Name);
        }

        /// <summary>
        /// Stops the data monitor.
        /// </summary>
        public override void StopDataMonitor()
        {
            if (!this.isDisposed)
            {
                this.MessageLogger("Stopping provider '{0}'.", this.Name);
                // No timer exists if StopDataMonitor runs before StartDataMonitor has created it,
                // and that includes Provider.Dispose on a provider that never started.
                if (this.timer != null && !this.timer.Change(Timeout.Infinite, Timeout.Infinite))
                {
                    this.ErrorLogger("Unable to stop timer for provider '{0}'", this.Name);
                    return;
                }

                this.isStarted = false;
                this.MessageLogger("Provider '{0}' successfully stopped.", this.Name);
            }
        }

        /// <summary>
        /// Polls the data.
        /// </summary>
        /// <returns>A <see cref="IDataContainer" /> holding all the data that has been polled.</returns>
        protected abstract IDataContainer PollData();

        /// <summary>
        /// Sets up a timer that schedules the data polling.
        /// </summary>
        private void InitTimer()
        {
            if (this.timer == null)
            {
                // A due time of zero runs the first poll immediately on a thread-pool thread.
                this.timer = new Timer(new TimerCallback(this.TimerProc), this, new TimeSpan(0), this.SchedulePeriod);
            }
            else
            {
                // Restarting reuses the timer and polls at once again.
                if (!this.timer.Change(new TimeSpan(0), this.SchedulePeriod))
                {
                    this.ErrorLogger("Unable to change sampling period for provider '{0}'", this.Name);
                }
            }
        }

        /// <summary>
        /// Polls the data on a scheduled basis.
        /// </summary>
        /// <param name="stateInfo">Status of the state.</param>
        private void TimerProc(object stateInfo)
        {
            IDataContainer data = null;

            try
            {
                // Timer callbacks can overlap when a poll takes longer than the period.
                data = this.PollData();
            }
            catch (Exception e)
            {
                if (this.ErrorLogger != null)
                {
                    string errorMessage = e.Message;
                    if (e.InnerException != null)
                    {
                        errorMessage = string.Format(CultureInfo.InvariantCulture, "{0}. Inner Error: {1}", errorMessage, e.GetBaseException().Message);
                    }
             
                    this.ErrorLogger("Error polling data in provider {0}. Error Message: {1}", this.Name, errorMessage);
                }

                // Let's stop monitoring and stop bugging the system
                this.StopDataMonitor();
            }

            // Pass the data along to all registered sinks
            if (data != null)
            {
                this.SendData(data);
            }
        }

        private bool isDisposed;
    }
}
