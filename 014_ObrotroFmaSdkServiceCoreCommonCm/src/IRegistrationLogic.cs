/*
 * Extends IRegistrationLogicBase with trust checks on an identity and queries for registered
 * service instances. These come back as bare arrays, or, for GetServiceInstances, through an out
 * parameter next to a ReturnRecord. Resetting group membership is paired with a StartLogging
 * method that takes the same ServiceInstance array plus a nullable logging id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceProcess;
using Obrotro.ConfigurationLogging.Client;
using Obrotro.Fma.Sdk.Filtering;
using Obrotro.Fma.Sdk.InterServiceManager.Types;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.ServiceCore.Common;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Service;

namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
	public interface IRegistrationLogic : IRegistrationLogicBase
	{
		/// <summary>
		/// Both trust checks take an IdentityReference, so callers may pass either a
		/// SecurityIdentifier or an NTAccount.
		/// </summary>
		bool IsPeerServiceTrusted(IdentityReference sid);
		bool IsInterServiceTrusted(IdentityReference sid);
		ServiceInstance[] GetRegisteredServiceInstances();
		ServiceInstance[] GetReachableRegisteredServiceInstances();
		ReturnRecord GetServiceInstances(out ServiceInstance[] serviceInstances);
		ILowLevelOperationScope StartLoggingResetServiceGroupMembership(
			ServiceInstance[] configInterServiceInstance,
			Guid? loggingId);
		ReturnRecord ResetServiceGroupMembership(
			IList<OperationDetailInfoBase> loggingDetails,
			ServiceInstance[] configInterServiceInstance);
	}
}
