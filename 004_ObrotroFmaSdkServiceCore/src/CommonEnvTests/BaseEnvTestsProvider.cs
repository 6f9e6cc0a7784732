/*
 * Finds a service's test methods once, by reflection in the constructor, and runs them by name. A
 * test is a public static method declared in the tests assembly whose return and parameter types
 * match the Invoke method of one of the given delegate types. RunTest invokes a test and turns its
 * outcome into a list of results tagged with the test id. RunAsyncTest does the same on a
 * background thread and parks the entry in TestResults under a new Guid. Callers poll
 * GetAsyncTestStatus, then collect the results once with GetAsyncTestResults.
 */
namespace Obrotro.Fma.Sdk.CommonEnvTests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Resources;
    using System.Threading;
    using Obrotro.EnvTest.Interfaces;

    /// <summary>
    /// Runs a service's environment tests: the public static methods of the tests' assembly whose signature is one
    /// of the given delegate types, each published under its method name. Tests run synchronously, or on a thread of
    /// their own with their results kept until they are picked up.
    /// </summary>
    public abstract class BaseEnvTestsProvider
    {
        private readonly ResourceManager resourceManager;
        private readonly Dictionary<string, MethodInfo> tests;

        protected BaseEnvTestsProvider(string serviceName, ResourceManager resourceManager, Type[] testMethodSignatures, Assembly testsAssembly)
        {
            this.ServiceName = serviceName;
            this.resourceManager = resourceManager;
            // A delegate's Invoke method carries its signature, so matching against it finds
            // methods of that shape.
            var signatures = testMethodSignatures.Select(t => t.GetMethod("Invoke")).ToList();
            // Parameter types must match exactly and in order; methods sharing a name are grouped
            // and only the first is kept, so ToDictionary gets no duplicate keys.
            this.tests = testsAssembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
                .Where(m => signatures.Any(s => s.ReturnType == m.ReturnType
                    && s.GetParameters().Select(p => p.ParameterType).SequenceEqual(m.GetParameters().Select(p => p.ParameterType))))
                .GroupBy(m => m.Name)
                .ToDictionary(g => g.Key, g => g.First());
            this.PublishedTests = this.tests.Keys.Select(id => new EnvTestDefinition { TestId = id }).ToList();
        }

        public string ServiceName { get; }

        public IList<EnvTestDefinition> PublishedTests { get; }

        protected ConcurrentDictionary<Guid, AsyncTestResult> TestResults { get; } = new ConcurrentDictionary<Guid, AsyncTestResult>();

        /// <summary>
        /// Checks null first, because a dictionary lookup throws on a null key.
        /// </summary>
        public bool ContainsTest(string testId) => testId != null && this.tests.ContainsKey(testId);

        public bool ContainsAsyncTestId(Guid asyncTestId) => this.TestResults.ContainsKey(asyncTestId);

        /// <summary>The message's text from the service's resources (named testId_messageId), formatted with the replacements.</summary>
        public string GetLocalizedString(string testId, string messageId, string cultureName, object[] replacementObjects)
        {
            // A null or empty culture name falls back to the current UI culture.
            var culture = string.IsNullOrEmpty(cultureName) ? CultureInfo.CurrentUICulture : new CultureInfo(cultureName);
            // Example: test CheckDns and message Desc look up CheckDns_Desc; with no resource
            // manager the result is null.
            var text = this.resourceManager?.GetString(testId + "_" + messageId, culture);
            // A missing text, or no replacements, comes back unformatted.
            return text == null || replacementObjects == null ? text : string.Format(culture, text, replacementObjects);
        }

        public IList<EnvTestComponentResult> RunTest(string testId, object[] arguments)
        {
            // Throws KeyNotFoundException for an id not found at construction; ContainsTest
            // answers that in advance.
            var method = this.tests[testId];
            // Parameterless tests get null as their argument array; others get the arguments as
            // given.
            var outcome = method.Invoke(null, method.GetParameters().Length == 0 ? null : arguments);
            // A test returns either a list or a single result; a single one is wrapped in a
            // one-item list.
            var results = outcome as IList<EnvTestComponentResult> ?? new List<EnvTestComponentResult> { (EnvTestComponentResult)outcome };
            // Results that name no test id take the id they were run under.
            foreach (var result in results.Where(r => r.TestId == null))
            {
                result.TestId = testId;
            }

            return results;
        }

        public Guid RunAsyncTest(string testId, object[] arguments)
        {
            var key = Guid.NewGuid();
            var entry = new AsyncTestResult { Status = EnvTestAsyncTestStatus.Running, TestId = testId };
            // Stored before the thread starts, so a status query right after this call finds
            // Running rather than NotFound.
            this.TestResults[key] = entry;
            // A background thread does not keep the process alive if a test is still running at
            // exit.
            new Thread(() =>
            {
                entry.Result = this.RunTest(testId, arguments);
                entry.Status = EnvTestAsyncTestStatus.Completed;
            }) { IsBackground = true }.Start();
            return key;
        }

        public EnvTestAsyncTestStatus GetAsyncTestStatus(Guid asyncTestId)
        {
            return this.TestResults.TryGetValue(asyncTestId, out var entry) ? entry.Status : EnvTestAsyncTestStatus.NotFound;
        }

        /// <summary>The results of a completed run, which are then forgotten; null while it runs or when unknown.</summary>
        public IList<EnvTestComponentResult> GetAsyncTestResults(Guid asyncTestId)
        {
            // Both the Completed check and the removal must succeed, so two callers racing for one
            // run cannot both get its results; later calls return null.
            if (this.TestResults.TryGetValue(asyncTestId, out var entry) && entry.Status == EnvTestAsyncTestStatus.Completed
                && this.TestResults.TryRemove(asyncTestId, out entry))
            {
                return entry.Result;
            }

            return null;
        }

        public string GetTestIdFromAsyncTestGuid(Guid asyncTestId)
        {
            // Null once the results have been collected, because the entry is removed then.
            return this.TestResults.TryGetValue(asyncTestId, out var entry) ? entry.TestId : null;
        }
    }
}
