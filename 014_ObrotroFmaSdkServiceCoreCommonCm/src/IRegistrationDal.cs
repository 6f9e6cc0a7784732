/*
 * Declares a ServiceGroupMembershipReset event whose handlers receive plain EventArgs, alongside a
 * public parameterless OnServiceGroupMembershipReset method that any holder of the interface can
 * call, not only the implementing class.
 */
using System;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceProcess;
using Obrotro.Fma.Sdk.Dal;
using Obrotro.Fma.Sdk.Filtering;
using Obrotro.Fma.Sdk.InterServiceManager.Types;
using Obrotro.Fma.Sdk.ServiceCore.Common;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Service;
using ReturnRecord = Obrotro.Fma.Sdk.ServiceCore.ReturnRecord;
namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
    public interface IRegistrationDal
    {
        event EventHandler<EventArgs> ServiceGroupMembershipReset;
        void OnServiceGroupMembershipReset();
    }
}
