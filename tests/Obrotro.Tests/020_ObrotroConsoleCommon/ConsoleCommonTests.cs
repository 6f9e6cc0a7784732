/*
 * Tests the console common helpers: CommonLog writing to a file and to System.Diagnostics.Trace as
 * its app settings direct, array formatting, exception unwrapping and description, list diffing,
 * and ObrotroParallel's concurrency limit and failure gathering. Each test gets a fresh folder
 * under temp, which Dispose deletes. The trace module class supplies the module name that prefixes
 * each logged line.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Obrotro.Console.Common;
using Obrotro.Diagnostics;
using Xunit;

namespace Obrotro.Tests.Part020
{
    /// <summary>
    /// The attribute's first argument, Part020Module, is the prefix the logging tests expect before
    /// each message.
    /// </summary>
    [TracingModuleAttribute("Part020Module", "{5B7E1C6A-3F4D-4E2B-9A11-0C2D3E4F5A6B}")]
    public class Part020TraceModule : TraceModule
    {
    }

    public class ConsoleCommonTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test has its own folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "part020_" + Guid.NewGuid().ToString("N"));

        public void Dispose() => NewFolders.Delete(dir);

        [Fact]
        public void CommonLogWritesToTheSinksItsAppSettingsName()
        {
            Directory.CreateDirectory(dir);
            var logFile = Path.Combine(dir, "logs", "common.log");
            var configFile = Path.Combine(dir, "app.config");
            // LogFileName points at a subfolder that does not exist yet, and LogToCDF set to 1
            // also sends messages to the trace output.
            File.WriteAllText(configFile, "<?xml version=\"1.0\"?><configuration><appSettings>"
                + "<add key=\"LogFileName\" value=\"" + logFile + "\"/><add key=\"LogToCDF\" value=\"1\"/>"
                + "</appSettings></configuration>");
            var config = ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = configFile }, ConfigurationUserLevel.None);

            // The listener captures Trace output in memory and is removed in finally so that later
            // tests do not write into it.
            var cdf = new StringWriter();
            var listener = new System.Diagnostics.TextWriterTraceListener(cdf);
            System.Diagnostics.Trace.Listeners.Add(listener);
            try
            {
                // A null argument is written into the message as [Null].
                new CommonLog(typeof(Part020TraceModule), "Base020", config).TraceMsg("hello {0}", (object)null);
            }
            finally
            {
                System.Diagnostics.Trace.Listeners.Remove(listener);
            }

            Assert.Contains("Part020Module: hello [Null]", cdf.ToString());
            // The file is opened with ReadWrite sharing so that it can be read even if the log
            // still holds it open.
            using (var reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // Each line must be a two-digit date, a time with milliseconds, two numbers, a
                // possibly negative number, then the module and the message with no space after
                // the colon.
                Assert.Matches(new Regex(@"^\d\d/\d\d/\d\d \d\d:\d\d:\d\d\.\d{3} \d+ \d+ -?\d+: Part020Module:hello \[Null\]\r?$", RegexOptions.Multiline), reader.ReadToEnd());
            }
        }

        [Fact]
        public void CommonLogWithoutACdfModuleOrSettingsTracesANullArgumentArray()
        {
            Directory.CreateDirectory(dir);
            var configFile = Path.Combine(dir, "empty.config");
            File.WriteAllText(configFile, "<?xml version=\"1.0\"?><configuration/>");
            var config = ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = configFile }, ConfigurationUserLevel.None);

            // With no module type and an empty configuration there are no settings to read; the
            // test passes as long as neither call throws.
            var log = new CommonLog(null, "Base020", config);
            log.TraceMsg("hello {0}", "world");
            log.TraceErr("hello {0}", (object[])null);
        }

        [Fact]
        public void ValuesAsStringShowsNullAsTheEmptyField()
        {
            // Passing true drops the repeated "b", so only one "b" remains; nulls are shown as
            // EmptyField.
            Assert.Equal("b, EmptyField", new object[] { "b", null, "b" }.ValuesAsString(true));
            Assert.Equal("b, EmptyField, b", new object[] { "b", null, "b" }.ValuesAsString(false));
        }

        [Fact]
        public void ExceptionHelperUnwrapsAndDescribesExceptions()
        {
            var inner = new InvalidOperationException("inner text");
            // The real error sits two levels down, inside a TargetInvocationException and an
            // ObrotroAggregateException.
            var wrapped = new TargetInvocationException(new ObrotroAggregateException("parallel", new List<Exception> { inner }));
            Assert.Equal("inner text", ExceptionHelper.GetFriendlyExceptionMessage(wrapped));
            Assert.Same(inner, ExceptionHelper.GetOriginalInnerException(wrapped));

            var outer = new Exception("outer", inner);
            // The attached URL is what GetLearnMoreUrl later returns.
            outer.AttachSupportUrl(new Uri("http://127.0.0.1/support"));
            Assert.Equal(new Uri("http://127.0.0.1/support"), ExceptionHelper.GetLearnMoreUrl(outer));
            // Carriage returns are stripped so the expected text holds on either line ending.
            var details = ExceptionHelper.GetExceptionDetails(outer).Replace("\r", "");
            Assert.StartsWith("ExceptionHelper_Exception\n    Obrotro_SupportUrl : http://127.0.0.1/support\n    \n    StackTrace: System.Exception outer\n", details);
            Assert.Contains("ExceptionHelper_InnerException\n    \n    StackTrace: System.InvalidOperationException inner text\n", details);
        }

        [Fact]
        public void ListDiffGivesAddedAndRemovedOrNullWhenEqual()
        {
            // Comparison ignores case, so "B" matches "b": only "d" is new and only "a" is gone.
            var changes = ListUtilities.ListDiff(new[] { "a", "B", "c" }, new[] { "b", "c", "d" }, StringComparer.OrdinalIgnoreCase);
            Assert.Equal(new[] { "d" }, changes.Added);
            Assert.Equal(new[] { "a" }, changes.Removed);
            // Null means both sides hold the same values; order and the repeated 2 do not count.
            Assert.Null(ListUtilities.ListDiff(new[] { 1, 2, 2 }, new[] { 2, 1 }));
        }

        [Fact]
        public void ObrotroParallelKeepsItsLimitAndGathersFailures()
        {
            int running = 0, peak = 0, done = 0;
            var error = Assert.Throws<ObrotroAggregateException>(() => ObrotroParallel.ForEach(Enumerable.Range(0, 12), i =>
            {
                var now = Interlocked.Increment(ref running);
                // The lock keeps the read and update of peak together across worker threads.
                lock (this) peak = Math.Max(peak, now);
                Thread.Sleep(10);
                Interlocked.Decrement(ref running);
                Interlocked.Increment(ref done);
                // Items 0, 5 and 10 fail.
                if (i % 5 == 0) throw new ArgumentException(i.ToString());
            }, 2));

            // All twelve items run even though three throw; the failures are gathered into one
            // exception afterwards.
            Assert.Equal(12, done);
            Assert.True(peak <= 2);
            // The messages are sorted as strings, so "10" comes before "5".
            Assert.Equal(new[] { "0", "10", "5" }, error.InnerExceptions.Select(e => e.Message).OrderBy(m => m));
        }
    }
}
