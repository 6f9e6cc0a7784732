namespace Obrotro.Fma.Sdk.CommonEnvTests
{
    using System.Collections.Generic;
    using Obrotro.EnvTest.Interfaces;

    /// <summary>The state and the results of a test run asynchronously, kept until they are picked up.</summary>
    public class AsyncTestResult
    {
        public EnvTestAsyncTestStatus Status { get; set; }

        public IList<EnvTestComponentResult> Result { get; set; }

        public string TestId { get; set; }
    }
}
