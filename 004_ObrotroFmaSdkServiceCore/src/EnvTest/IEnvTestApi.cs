/*
 * A WCF service contract for listing, localizing and running a service's environment tests.
 * RunTest returns component results directly. RunAsyncTest returns a Guid that the caller then
 * passes to GetAsyncTestStatus, TryGetAsyncTestResults and GetTestIdFromAsyncTestGuid, so those
 * three only make sense after a RunAsyncTest call.
 */
namespace Obrotro.EnvTest.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;

    /// <summary>The environment-test endpoint of a service (EnvTestLogic serves it).</summary>
    [ServiceContract]
    public interface IEnvTestApi
    {
        [OperationContract]
        IList<EnvTestDefinition> GetPublishedTests();

        [OperationContract]
        string GetLocalizedString(string testId, string messageId, string cultureName, object[] replacementObjects);

        [OperationContract]
        IList<EnvTestComponentResult> RunTest(EnvTestContext context, string testId);

        /// <summary>
        /// Looks up the tests tied to one platform object, narrowed by scope and scope context.
        /// </summary>
        [OperationContract]
        IList<EnvTestObjectRelatedTestDefinition> GetRelatedPublishedTests(EnvTestPlatformObjectId objectId, string scope, string scopeContext);

        [OperationContract]
        Guid RunAsyncTest(EnvTestContext context, string testId);

        [OperationContract]
        EnvTestAsyncTestStatus GetAsyncTestStatus(Guid asyncTestId);

        [OperationContract]
        IList<EnvTestComponentResult> TryGetAsyncTestResults(Guid asyncTestId);

        [OperationContract]
        string GetTestIdFromAsyncTestGuid(Guid asyncTestId);
    }
}
