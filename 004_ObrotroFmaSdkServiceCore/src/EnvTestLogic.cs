/*
 * Serves environment-test requests from two sources: a service-specific EnvTestsProvider and a
 * CommonEnvTestsProvider. Listings merge both sources. Single-test calls ask the service provider
 * first, using ContainsTest or ContainsAsyncTestId, and otherwise fall back to the common
 * provider. Runs execute inside IDelegatedAdminProvider.RunAs with the caller's security contexts,
 * and a run that yields nothing is replaced by an Error result.
 */
namespace Obrotro.Fma.Sdk.ServiceCore
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Obrotro.EnvTest.Interfaces;
    using Obrotro.EnvTest.Interfaces.Core;
    using Obrotro.Fma.Sdk.CommonEnvTests;
    using Obrotro.Fma.Sdk.CommonEnvTests.Utilities;
    using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Logging;

    public class EnvTestLogic : IEnvTestApi
    {
        private readonly IFmaLog log;
        private readonly IDelegatedAdminProvider admin;
        private readonly EnvTestsProvider envTestsProvider;
        private readonly CommonEnvTestsProvider commonTestsProvider;
        /// <summary>
        /// Captured once per instance from Platform.Abstractions and used only to read the current
        /// UTC time for QueryTime in GetRelatedPublishedTests.
        /// </summary>
        private readonly PlatformAbstractions abstractions = Platform.Abstractions;

        public EnvTestLogic(
            CommonEnvTestsProvider commonTestsProvider,
            EnvTestsProvider envTestsProvider,
            IDelegatedAdminProvider delegatedAdmin,
            IFmaLog log)
        {
            this.log = log;
            this.admin = delegatedAdmin;
            this.commonTestsProvider = commonTestsProvider;
            this.envTestsProvider = envTestsProvider;
        }

        /// <summary>
        /// Resolves the delegated-admin provider through TypeResolver and logs to Loggers.Base.
        /// </summary>
        public EnvTestLogic(
            CommonEnvTestsProvider commonTestsProvider,
            EnvTestsProvider envTestsProvider) :
            this(
                commonTestsProvider,
                envTestsProvider,
                TypeResolver<IDelegatedAdminProvider>.Instance,
                Loggers.Base)
        {
        }

        public IList<EnvTestDefinition> GetPublishedTests()
        {
            this.log.TraceMsg(nameof(this.GetPublishedTests));
            // Service tests come first, then common ones; the lists are concatenated as they are,
            // so an id defined by both providers appears twice.
            return
                this.envTestsProvider.PublishedTests
                    .Concat(this.commonTestsProvider.DefinedTests)
                    .ToList();
        }

        public string GetLocalizedString(string testId, string messageId, string cultureName,
            object[] replacementObjects)
        {
            var result = (string) null;
            this.log.TraceMsg($"{nameof(this.GetLocalizedString)} for test {testId} message {messageId}");
            // The service provider is asked only when it owns the test id. A null from it, or a
            // test it does not own, falls through to the common provider, whose answer, possibly
            // null, is returned.
            if (this.envTestsProvider.ContainsTest(testId))
            {
                result = this.envTestsProvider.GetLocalizedString(testId, messageId, cultureName, replacementObjects);
            }

            if (result == null)
            {
                result =
                    this.commonTestsProvider.GetLocalizedString(testId, messageId, cultureName, replacementObjects);
            }

            return result;
        }

        public IList<EnvTestComponentResult> RunTest(EnvTestContext context, string testId)
        {
            var objectId = context?.TargetObjectId;
            this.log.TraceMsg(
                $"{nameof(this.RunTest)} {testId} on {objectId?.ObjectType ?? string.Empty} {objectId?.ObjectId ?? string.Empty}.");

            var result = (IList<EnvTestComponentResult>) null;
            // A null context skips the run entirely, leaving result null so that the Error stub
            // below is returned.
            if (context != null)
            {
                // A missing SecurityContext is passed to RunAs as null rather than as an empty
                // array.
                var securityContexts = context.SecurityContext?.ToArray();
                // The delegate writes into the captured result variable, and the method reads that
                // variable only after RunAs returns.
                this.admin.RunAs(securityContexts, () =>
                {
                    if (this.envTestsProvider.ContainsTest(testId))
                    {
                        this.log.TraceMsg(
                            $"Running {testId} on {objectId?.ObjectType ?? string.Empty} {objectId?.ObjectId ?? string.Empty}.");
                        result = this.envTestsProvider.RunTest(testId, objectId);
                    }
                    else
                    {
                        this.log.TraceMsg($"Running common test {testId}.");
                        result = this.commonTestsProvider.RunTest(testId);
                    }
                });
            }

            // Covers a null context, an unassigned result and a provider returning null. The
            // caller gets a one-item list whose Error result is tagged with the test id and the
            // name returned by Utils.GetFQDN.
            if (result == null)
            {
                var stubResult = Utils.CreateComponentResult(EnvTestComponentStatus.Error);
                stubResult.TestId = testId;
                stubResult.TestComponentTarget = Utils.GetFQDN();
                result = new List<EnvTestComponentResult>() { stubResult };
            }

            return result;
        }

        public IList<EnvTestObjectRelatedTestDefinition> GetRelatedPublishedTests(EnvTestPlatformObjectId objectId, string scope, string scopeContext)
        {
            this.log.TraceMsg($"{nameof(this.GetRelatedPublishedTests)} for {objectId?.ObjectType ?? string.Empty} {objectId?.ObjectId ?? string.Empty}");
            // The check comes after the trace call, which tolerates a null objectId, so the
            // request is still logged before the exception.
            if (objectId == null)
            {
                throw new ArgumentNullException(nameof(objectId));
            }

            /*
             * Secondary should return an empty set for SF.  Secondary has only "win7/controller"-object-based EnvTests 
             */
            return new List<EnvTestObjectRelatedTestDefinition>
            {
                new EnvTestObjectRelatedTestDefinition
                {
                    // Only the service provider's published tests are considered. A test is kept
                    // when its TargetObjectType matches ordinally, and scope or scopeContext
                    // filter only when they are not blank. For example, scope "" with scopeContext
                    // "S1" keeps every matching-type test whose TestSuiteIds contains "S1".
                    ObjectId = objectId,
                    QueryTime = this.abstractions.Implementation<ITimerFactory2>().UtcNow,
                    ServiceOwner = this.envTestsProvider.ServiceName,
                    RelatedTests = this.envTestsProvider.PublishedTests
                            .Where(v => string.Equals(v.TargetObjectType, objectId.ObjectType, StringComparison.Ordinal))
                            .Where(v => string.IsNullOrWhiteSpace(scope) || v.TestScope.Equals(scope, StringComparison.Ordinal))
                            .Where(v => string.IsNullOrWhiteSpace(scopeContext) || v.TestSuiteIds.Contains(scopeContext))
                            .ToList()
                }
            };
        }

        public Guid RunAsyncTest(EnvTestContext context, string testId)
        {
            var objectId = context?.TargetObjectId;
            this.log.TraceMsg($"{nameof(this.RunAsyncTest)} {testId} on {objectId?.ObjectType ?? string.Empty} {objectId?.ObjectId ?? string.Empty}.");
            // Guid.Empty means no async run started. It survives if context is null or if the
            // delegate never assigns an id.
            var resultId = Guid.Empty;
            if (context != null)
            {
                var securityContexts = context.SecurityContext?.ToArray();
                this.admin.RunAs(
                    securityContexts,
                    () =>
                    {
                        if (this.envTestsProvider.ContainsTest(testId))
                        {
                            this.log.TraceMsg(
                                $"Running asynchronously {testId} on {objectId?.ObjectType ?? string.Empty} {objectId?.ObjectId ?? string.Empty}.");
                            resultId = this.envTestsProvider.RunAsyncTest(testId, objectId);
                        }
                        else
                        {
                            this.log.TraceMsg($"Running async common test {testId}.");
                            resultId = this.commonTestsProvider.RunAsyncTest(testId);
                        }
                    });
            }

            // Callers never get Guid.Empty back: a fresh Guid is created and an Error result is
            // registered for it through envTestsProvider.StubResult. Unlike the stub in RunTest,
            // this one carries no TestId or target name.
            if (resultId == Guid.Empty)
            {
                resultId = Guid.NewGuid();
                var result = new List<EnvTestComponentResult> { Utils.CreateComponentResult(EnvTestComponentStatus.Error) };
                this.envTestsProvider.StubResult(resultId, result);
            }

            return resultId;
        }

        public EnvTestAsyncTestStatus GetAsyncTestStatus(Guid asyncTestId)
        {
            this.log.TraceMsg($"{nameof(this.GetAsyncTestStatus)} for async test id {asyncTestId}");
            // Ids the service provider does not know go to the common provider, including ids
            // neither provider knows.
            if (this.envTestsProvider.ContainsAsyncTestId(asyncTestId))
            {
                return this.envTestsProvider.GetAsyncTestStatus(asyncTestId);
            }

            return this.commonTestsProvider.GetAsyncTestStatus(asyncTestId);
        }

        public IList<EnvTestComponentResult> TryGetAsyncTestResults(Guid asyncTestId)
        {
            this.log.TraceMsg($"GetAsyncTestResults for async test id {asyncTestId}");
            if (this.envTestsProvider.ContainsAsyncTestId(asyncTestId))
            {
                return this.envTestsProvider.GetAsyncTestResults(asyncTestId);
            }

            return this.commonTestsProvider.GetAsyncTestResults(asyncTestId);
        }

        public string GetTestIdFromAsyncTestGuid(Guid asyncTestId)
        {
            // The common provider is consulted only when the service provider returns null for the
            // id.
            return this.envTestsProvider.GetTestIdFromAsyncTestGuid(asyncTestId) 
                ?? this.commonTestsProvider.GetTestIdFromAsyncTestGuid(asyncTestId);
        }
    }
}
