using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;

using Obrotro.EnvTest.Interfaces;
using Obrotro.Fma.Sdk.CommonEnvTests;


namespace Obrotro.Fma.Sdk.ServiceCore
{
    /// <summary>
    /// Each service that wants to take advantage of e-tests should instantiate one of these
    /// to provide infrastructure to run tests synchronously or asynchronously and maintain
    /// the results until they are picked up. The provider handles the threading and timeout
    /// mechanisms for each asynchronous test - test implementers only need to implement the
    /// synchronous behavior and have the provider take ownership of long/asynchronous running
    /// test behavior - and then test results can be collected either synchronously (i.e.,
    /// wait until completed or timed out) or asynchronously (i.e., check whether the test is
    /// completed and then collect the result information).
    /// </summary>
    public class EnvTestsProvider : BaseEnvTestsProvider
    {
        /// <summary>
        /// Delegate types every provider accepts as test method signatures, merged with any the
        /// caller supplies.
        /// </summary>
        private static readonly Type[] DefaultEnvTestDelegates = new[] { typeof(SimpleEnvTestMethod), typeof(EnvTestMethodSingleResult), typeof(EnvTestMethod) };

        /// <summary>
        /// Union drops signatures already in the defaults, so passing one twice adds no duplicate.
        /// The calling assembly is captured here, so the provider must be constructed from the
        /// service's own assembly.
        /// </summary>
        public EnvTestsProvider(string serviceName, ResourceManager resourceManager, Type[] testMethodSignatures = null)
                             :base(serviceName, resourceManager, testMethodSignatures != null ? testMethodSignatures.Union(DefaultEnvTestDelegates).ToArray() : DefaultEnvTestDelegates, Assembly.GetCallingAssembly())
        {
        }

        public virtual IList<EnvTestComponentResult> RunTest(string testId, EnvTestPlatformObjectId objectId)
        {
            // The platform object id is wrapped as the single argument passed to the test method.
            return base.RunTest(testId, new object[] { objectId });
        }

        public virtual Guid RunAsyncTest(string testId, EnvTestPlatformObjectId objectId)
        {
            return base.RunAsyncTest(testId, new object[] { objectId });
        }

        internal void StubResult(Guid key, IList<EnvTestComponentResult> stub)
        {
            // TryAdd leaves an existing entry under the same key untouched. First throws when the
            // stub list is empty, so at least one result is required.
            TestResults.TryAdd(key, new AsyncTestResult
                                {
                                    Status = EnvTestAsyncTestStatus.Completed,
                                    Result = stub,
                                    TestId = stub.First().TestId
                                });

        }

    }
}
