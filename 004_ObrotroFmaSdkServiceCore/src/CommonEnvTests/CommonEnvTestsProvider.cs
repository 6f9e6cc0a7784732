/*
 * Supplies a service's shared environment tests: the constructor hands the base class the two
 * parameterless delegate shapes these tests may take, and both run methods pass the call on with
 * an empty argument array.
 */
namespace Obrotro.Fma.Sdk.CommonEnvTests
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Resources;
    using Obrotro.EnvTest.Interfaces;

    /// <summary>The environment tests that every service shares: methods that take no argument.</summary>
    public class CommonEnvTestsProvider : BaseEnvTestsProvider
    {
        /// <summary>
        /// Accepted test-method shapes, one returning a single component result and one returning a
        /// list of them.
        /// </summary>
        private static readonly Type[] CommonTestSignatures =
            { typeof(Func<EnvTestComponentResult>), typeof(Func<IList<EnvTestComponentResult>>) };

        public CommonEnvTestsProvider(string serviceName, ResourceManager resourceManager, Assembly testsAssembly)
            : base(serviceName, resourceManager, CommonTestSignatures, testsAssembly)
        {
        }

        public IList<EnvTestDefinition> DefinedTests => this.PublishedTests;

        public IList<EnvTestComponentResult> RunTest(string testId) => this.RunTest(testId, new object[0]);

        public Guid RunAsyncTest(string testId) => this.RunAsyncTest(testId, new object[0]);
    }
}
