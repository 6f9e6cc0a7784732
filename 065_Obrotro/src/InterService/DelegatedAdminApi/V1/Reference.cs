#pragma warning disable 1591

namespace Obrotro.InterService.DelegatedAdminApi.V1 {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="Obrotro.InterService.DelegatedAdminApi.V1.IDelegatedAdminApiV1")]
    public interface IDelegatedAdminApiV1 {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApi/DummyOperation", ReplyAction="http://tempuri.org/IDelegatedAdminApi/DummyOperationResponse")]
        bool DummyOperation();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV1/CheckGlobalAccess", ReplyAction="http://tempuri.org/IDelegatedAdminApiV1/CheckGlobalAccessResponse")]
        bool CheckGlobalAccess(out bool accessGranted, string[] sids, string serviceType, string operation);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV1/CheckScopeAccess", ReplyAction="http://tempuri.org/IDelegatedAdminApiV1/CheckScopeAccessResponse")]
        bool CheckScopeAccess(out bool unrestrictedAccessGranted, out System.Guid[] scopes, string[] sids, string serviceType, string operation);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV1/CheckScopeAccessMultiple", ReplyAction="http://tempuri.org/IDelegatedAdminApiV1/CheckScopeAccessMultipleResponse")]
        bool CheckScopeAccessMultiple(out System.Guid[][] scopes, string[] sids, string serviceType, string[] operations);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV1/LookupScope", ReplyAction="http://tempuri.org/IDelegatedAdminApiV1/LookupScopeResponse")]
        bool LookupScope(out Obrotro.InterService.DelegatedAdminApi.V1.ScopeReference[] scopes, string[] names);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV1/RetrieveScopes", ReplyAction="http://tempuri.org/IDelegatedAdminApiV1/RetrieveScopesResponse")]
        bool RetrieveScopes(out Obrotro.InterService.DelegatedAdminApi.V1.ScopeReference[] scopes);
    }
}

namespace Obrotro.InterService.DelegatedAdminApi.V2 {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="Obrotro.InterService.DelegatedAdminApi.V2.IDelegatedAdminApi")]
    public interface IDelegatedAdminApi {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApi/DummyOperation", ReplyAction="http://tempuri.org/IDelegatedAdminApi/DummyOperationResponse")]
        bool DummyOperation();
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="Obrotro.InterService.DelegatedAdminApi.V2.IDelegatedAdminApiV2")]
    public interface IDelegatedAdminApiV2 {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApi/DummyOperation", ReplyAction="http://tempuri.org/IDelegatedAdminApi/DummyOperationResponse")]
        bool DummyOperation();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV1/CheckGlobalAccess", ReplyAction="http://tempuri.org/IDelegatedAdminApiV1/CheckGlobalAccessResponse")]
        bool CheckGlobalAccess(out bool accessGranted, string[] sids, string serviceType, string operation);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV1/CheckScopeAccess", ReplyAction="http://tempuri.org/IDelegatedAdminApiV1/CheckScopeAccessResponse")]
        bool CheckScopeAccess(out bool unrestrictedAccessGranted, out System.Guid[] scopes, string[] sids, string serviceType, string operation);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV1/CheckScopeAccessMultiple", ReplyAction="http://tempuri.org/IDelegatedAdminApiV1/CheckScopeAccessMultipleResponse")]
        bool CheckScopeAccessMultiple(out System.Guid[][] scopes, string[] sids, string serviceType, string[] operations);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV1/LookupScope", ReplyAction="http://tempuri.org/IDelegatedAdminApiV1/LookupScopeResponse")]
        bool LookupScope(out Obrotro.InterService.DelegatedAdminApi.V2.ScopeReference[] scopes, string[] names);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV1/RetrieveScopes", ReplyAction="http://tempuri.org/IDelegatedAdminApiV1/RetrieveScopesResponse")]
        bool RetrieveScopes(out Obrotro.InterService.DelegatedAdminApi.V2.ScopeReference[] scopes);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV2/CheckGlobalAccessUsingBearerToken", ReplyAction="http://tempuri.org/IDelegatedAdminApiV2/CheckGlobalAccessUsingBearerTokenResponse")]
        bool CheckGlobalAccessUsingBearerToken(out bool accessGranted, string bearerToken, string serviceType, string operation);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV2/CheckScopeAccessUsingBearerToken", ReplyAction="http://tempuri.org/IDelegatedAdminApiV2/CheckScopeAccessUsingBearerTokenResponse")]
        bool CheckScopeAccessUsingBearerToken(out bool unrestrictedAccessGranted, out System.Guid[] scopes, string bearerToken, string serviceType, string operation);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV2/CheckScopeAccessMultipleUsingBearerToken", ReplyAction="http://tempuri.org/IDelegatedAdminApiV2/CheckScopeAccessMultipleUsingBearerTokenRe" +
            "sponse")]
        bool CheckScopeAccessMultipleUsingBearerToken(out System.Guid[][] scopes, string bearerToken, string serviceType, string[] operations);
    }
}

namespace Obrotro.InterService.DelegatedAdminApi.V3 {
    using System.Collections.Generic;
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="Obrotro.InterService.DelegatedAdminApi.V3.IDelegatedAdminApi")]
    public interface IDelegatedAdminApi {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApi/DummyOperation", ReplyAction="http://tempuri.org/IDelegatedAdminApi/DummyOperationResponse")]
        bool DummyOperation();
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="Obrotro.InterService.DelegatedAdminApi.V3.IDelegatedAdminApiV3")]
    public interface IDelegatedAdminApiV3 {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApi/DummyOperation", ReplyAction="http://tempuri.org/IDelegatedAdminApi/DummyOperationResponse")]
        bool DummyOperation();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV1/CheckGlobalAccess", ReplyAction="http://tempuri.org/IDelegatedAdminApiV1/CheckGlobalAccessResponse")]
        bool CheckGlobalAccess(out bool accessGranted, string[] sids, string serviceType, string operation);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV1/CheckScopeAccess", ReplyAction="http://tempuri.org/IDelegatedAdminApiV1/CheckScopeAccessResponse")]
        bool CheckScopeAccess(out bool unrestrictedAccessGranted, out System.Guid[] scopes, string[] sids, string serviceType, string operation);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV1/CheckScopeAccessMultiple", ReplyAction="http://tempuri.org/IDelegatedAdminApiV1/CheckScopeAccessMultipleResponse")]
        bool CheckScopeAccessMultiple(out System.Guid[][] scopes, string[] sids, string serviceType, string[] operations);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV1/LookupScope", ReplyAction="http://tempuri.org/IDelegatedAdminApiV1/LookupScopeResponse")]
        bool LookupScope(out Obrotro.InterService.DelegatedAdminApi.V3.ScopeReference[] scopes, string[] names);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV1/RetrieveScopes", ReplyAction="http://tempuri.org/IDelegatedAdminApiV1/RetrieveScopesResponse")]
        bool RetrieveScopes(out Obrotro.InterService.DelegatedAdminApi.V3.ScopeReference[] scopes);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV2/CheckGlobalAccessUsingBearerToken", ReplyAction="http://tempuri.org/IDelegatedAdminApiV2/CheckGlobalAccessUsingBearerTokenResponse")]
        bool CheckGlobalAccessUsingBearerToken(out bool accessGranted, string bearerToken, string serviceType, string operation);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV2/CheckScopeAccessUsingBearerToken", ReplyAction="http://tempuri.org/IDelegatedAdminApiV2/CheckScopeAccessUsingBearerTokenResponse")]
        bool CheckScopeAccessUsingBearerToken(out bool unrestrictedAccessGranted, out System.Guid[] scopes, string bearerToken, string serviceType, string operation);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV2/CheckScopeAccessMultipleUsingBearerToken", ReplyAction="http://tempuri.org/IDelegatedAdminApiV2/CheckScopeAccessMultipleUsingBearerTokenRe" +
            "sponse")]
        bool CheckScopeAccessMultipleUsingBearerToken(out System.Guid[][] scopes, string bearerToken, string serviceType, string[] operations);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV3/GetUserAdminType", ReplyAction="http://tempuri.org/IDelegatedAdminApiV3/GetUserAdminTypeResponse")]
        int GetUserAdminType(string[] sids);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV3/GetUserAdminTypeWithBearerToken", ReplyAction="http://tempuri.org/IDelegatedAdminApiV3/GetUserAdminTypeWithBearerTokenResponse")]
        int GetUserAdminTypeWithBearerToken(string bearerToken);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV3/GetCloudAdminDetailsAsDictionary", ReplyAction="http://tempuri.org/IDelegatedAdminApiV3/GetCloudAdminDetailsAsDictionaryResponse")]
        System.Collections.Generic.Dictionary<string, string> GetCloudAdminDetailsAsDictionary(string id);
    }
}

namespace Obrotro.InterService.DelegatedAdminApi.V4 {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="Obrotro.InterService.DelegatedAdminApi.V4.IDelegatedAdminApi")]
    public interface IDelegatedAdminApi {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApi/DummyOperation", ReplyAction="http://tempuri.org/IDelegatedAdminApi/DummyOperationResponse")]
        bool DummyOperation();
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="Obrotro.InterService.DelegatedAdminApi.V4.IDelegatedAdminApiV4")]
    public interface IDelegatedAdminApiV4 {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApi/DummyOperation", ReplyAction="http://tempuri.org/IDelegatedAdminApi/DummyOperationResponse")]
        bool DummyOperation();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV1/CheckGlobalAccess", ReplyAction="http://tempuri.org/IDelegatedAdminApiV1/CheckGlobalAccessResponse")]
        bool CheckGlobalAccess(out bool accessGranted, string[] sids, string serviceType, string operation);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV1/CheckScopeAccess", ReplyAction="http://tempuri.org/IDelegatedAdminApiV1/CheckScopeAccessResponse")]
        bool CheckScopeAccess(out bool unrestrictedAccessGranted, out System.Guid[] scopes, string[] sids, string serviceType, string operation);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV1/CheckScopeAccessMultiple", ReplyAction="http://tempuri.org/IDelegatedAdminApiV1/CheckScopeAccessMultipleResponse")]
        bool CheckScopeAccessMultiple(out System.Guid[][] scopes, string[] sids, string serviceType, string[] operations);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV1/LookupScope", ReplyAction="http://tempuri.org/IDelegatedAdminApiV1/LookupScopeResponse")]
        bool LookupScope(out Obrotro.InterService.DelegatedAdminApi.V4.ScopeReference[] scopes, string[] names);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV1/RetrieveScopes", ReplyAction="http://tempuri.org/IDelegatedAdminApiV1/RetrieveScopesResponse")]
        bool RetrieveScopes(out Obrotro.InterService.DelegatedAdminApi.V4.ScopeReference[] scopes);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV2/CheckGlobalAccessUsingBearerToken", ReplyAction="http://tempuri.org/IDelegatedAdminApiV2/CheckGlobalAccessUsingBearerTokenResponse")]
        bool CheckGlobalAccessUsingBearerToken(out bool accessGranted, string bearerToken, string serviceType, string operation);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV2/CheckScopeAccessUsingBearerToken", ReplyAction="http://tempuri.org/IDelegatedAdminApiV2/CheckScopeAccessUsingBearerTokenResponse")]
        bool CheckScopeAccessUsingBearerToken(out bool unrestrictedAccessGranted, out System.Guid[] scopes, string bearerToken, string serviceType, string operation);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV2/CheckScopeAccessMultipleUsingBearerToken", ReplyAction="http://tempuri.org/IDelegatedAdminApiV2/CheckScopeAccessMultipleUsingBearerTokenRe" +
            "sponse")]
        bool CheckScopeAccessMultipleUsingBearerToken(out System.Guid[][] scopes, string bearerToken, string serviceType, string[] operations);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV3/GetUserAdminType", ReplyAction="http://tempuri.org/IDelegatedAdminApiV3/GetUserAdminTypeResponse")]
        int GetUserAdminType(string[] sids);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV3/GetUserAdminTypeWithBearerToken", ReplyAction="http://tempuri.org/IDelegatedAdminApiV3/GetUserAdminTypeWithBearerTokenResponse")]
        int GetUserAdminTypeWithBearerToken(string bearerToken);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV3/GetCloudAdminDetailsAsDictionary", ReplyAction="http://tempuri.org/IDelegatedAdminApiV3/GetCloudAdminDetailsAsDictionaryResponse")]
        System.Collections.Generic.Dictionary<string, string> GetCloudAdminDetailsAsDictionary(string id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV4/CheckScopeAccessUsingBearerTokenWithExcluded", ReplyAction="http://tempuri.org/IDelegatedAdminApiV4/CheckScopeAccessUsingBearerTokenWithExcluded" +
            "Response")]
        bool CheckScopeAccessUsingBearerTokenWithExcluded(out bool unrestrictedAccessGranted, out Obrotro.InterService.DelegatedAdminApi.V4.OperationScopesModel operationScopes, string bearerToken, string serviceType, string operation);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV4/CheckScopeAccessMultipleUsingBearerTokenWithExclu" +
            "ded", ReplyAction="http://tempuri.org/IDelegatedAdminApiV4/CheckScopeAccessMultipleUsingBearerTokenWithExclud" +
            "edResponse")]
        bool CheckScopeAccessMultipleUsingBearerTokenWithExcluded(out Obrotro.InterService.DelegatedAdminApi.V4.OperationScopesModel[] operationScopes, string bearerToken, string serviceType, string[] operations);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV4/CheckScopeAccessWithExcluded", ReplyAction="http://tempuri.org/IDelegatedAdminApiV4/CheckScopeAccessWithExcludedResponse" +
            "")]
        bool CheckScopeAccessWithExcluded(out bool unrestrictedAccessGranted, out Obrotro.InterService.DelegatedAdminApi.V4.OperationScopesModel operationScopes, string[] sids, string serviceType, string operation);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDelegatedAdminApiV4/CheckScopeAccessMultipleWithExcluded", ReplyAction="http://tempuri.org/IDelegatedAdminApiV4/CheckScopeAccessMultipleWithExcludedRe" +
            "sponse")]
        bool CheckScopeAccessMultipleWithExcluded(out Obrotro.InterService.DelegatedAdminApi.V4.OperationScopesModel[] operationScopes, string[] sids, string serviceType, string[] operations);
    }
}
#pragma warning restore 1591
