namespace Obrotro.InterService.DelegatedAdminApi.V1
{
    using System;
    using System.CodeDom.Compiler;
    using System.ServiceModel;

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(ConfigurationName = "Obrotro.InterService.DelegatedAdminApi.V1.IDelegatedAdminApi")]
    public interface IDelegatedAdminApi
    {
        [OperationContract(Action = "http://tempuri.org/IDelegatedAdminApi/DummyOperation",
            ReplyAction = "http://tempuri.org/IDelegatedAdminApi/DummyOperationResponse")]
        bool DummyOperation();
    }
}
