namespace Obrotro.Tests.Part004
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Obrotro.EnvTest.Interfaces;
    using Obrotro.EnvTest.Interfaces.Core;
    using Obrotro.Fma.Sdk.CommonEnvTests;
    using Obrotro.Fma.Sdk.ServiceCommon;
    using Obrotro.Fma.Sdk.ServiceCore;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    using Xunit;

    /// <summary>In the collection of the common cmdlets' tests, which set and clear the service's loggers.</summary>
    [Collection("Registry")]
    public class EnvTestLogicTests
    {
        /// <summary>A service's environment test: a public static method of its assembly with a test signature.</summary>
        public static EnvTestComponentResult ControllerAnswers004(EnvTestPlatformObjectId target) =>
            new EnvTestComponentResult { TestComponentTarget = target.ObjectId };

        /// <summary>
        /// The service's test is published and runs on the context's object, synchronously and asynchronously;
        /// a call without a context gets one Error result.
        /// </summary>
        [Fact]
        public void ServiceTestRunsOnItsTargetAndACallWithoutContextGetsAnError()
        {
            TypeResolver<ILoggerStore>.Instance = TypeResolver<ILoggerStore>.Instance ?? new LoggerStore(FmaNullLog.Instance);
            var logic = new EnvTestLogic(
                new CommonEnvTestsProvider("Test004", null, typeof(EnvTestLogicTests).Assembly),
                new EnvTestsProvider("Test004", null),
                new StubbedDelegatedAdminProvider(),
                FmaNullLog.Instance);
            var context = new EnvTestContext
            {
                TargetObjectId = new EnvTestPlatformObjectId { ObjectType = "Controller", ObjectId = "ddc1" },
                SecurityContext = new List<string>(),
            };

            Assert.Contains(logic.GetPublishedTests(), t => t.TestId == nameof(ControllerAnswers004));
            var result = logic.RunTest(context, nameof(ControllerAnswers004)).Single();
            Assert.Equal((nameof(ControllerAnswers004), "ddc1"), (result.TestId, result.TestComponentTarget));

            var asyncId = logic.RunAsyncTest(context, nameof(ControllerAnswers004));
            for (var i = 0; i < 400 && logic.GetAsyncTestStatus(asyncId) != EnvTestAsyncTestStatus.Completed; i++)
            {
                Thread.Sleep(50);
            }

            Assert.Equal(nameof(ControllerAnswers004), logic.GetTestIdFromAsyncTestGuid(asyncId));
            Assert.Equal("ddc1", logic.TryGetAsyncTestResults(asyncId).Single().TestComponentTarget);

            var stub = logic.RunTest(null, nameof(ControllerAnswers004)).Single();
            Assert.Equal(EnvTestComponentStatus.Error, stub.TestComponentStatus);
        }
    }
}
