/*
 * Times an operation from construction to disposal, so it suits a using block. The constructor
 * starts a Stopwatch, and Dispose stops it. Dispose then reports the elapsed milliseconds to the
 * analytics service under the "internal" category and to the common log. Both services are
 * resolved from the container at that moment. TimeBlock times a delegate and returns the elapsed
 * TimeSpan without reporting it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using Obrotro.Console.Common.Services;
using Unity;

namespace Obrotro.Console.Common
{
    public sealed class OperationTimer : IDisposable
    {
        readonly IUnityContainer _container;
        readonly string _operationName;
        readonly Stopwatch _timer;

        /// <summary>
        /// Formats the name first, so "Load {0}" with "x" gives "Load x".
        /// </summary>
        public OperationTimer(IUnityContainer container, string operationName, params object[] args)
            : this(container, string.Format(CultureInfo.CurrentCulture, operationName, args))
        {
        }

        public OperationTimer(IUnityContainer container, string operationName)
        {
            if (container == null) throw new ArgumentNullException("container");

            _container = container;
            _operationName = operationName;
            _timer = new Stopwatch();
            _timer.Start();
        }

        public void Dispose()
        {
            _timer.Stop();
            _container.Resolve<IAnalyticsService>().TimingHit("internal", _operationName, _timer.ElapsedMilliseconds, null);
            _container.Resolve<ICommonLog>().TraceMsg("OperationTimer({0}) : {1:0.0}ms", _operationName, _timer.ElapsedMilliseconds);
        }

        public static TimeSpan TimeBlock(Action operation)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            operation();
            stopwatch.Stop();

            return stopwatch.Elapsed;
        }
    }
}
