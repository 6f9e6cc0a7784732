using System;
using System.ServiceModel;
using System.ServiceModel.Configuration;

using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
   // ------------------------------------------------------
   // Environment
   // ------------------------------------------------------

   /// <summary>
   /// Details about the active directory forest and domain
   /// </summary>
   public interface IActiveDirectory
   {
      #region Properties

      /// <summary>
      /// Gets the name of the logical machine that holds the executable
      /// </summary>
      /// <remarks>
      /// The xxxactivedirectoryxxx class is not aware of a per-process logical machine name:
      /// this is actually supplied from the xxxlogicalmachinexxx implementation, because service may run
      /// on a single machine but with multiple logical machines
      /// </remarks>
      /// <value>The name of the logical machine.</value>
      string LogicalMachineName { get; }

      /// <summary>
      /// Gets the current computer's sid.
      /// </summary>
      /// <value>The current computer's SID.</value>
      ISecurityIdentifier CurrentComputerSid { get; }

      /// <summary>
      /// Gets the host header of the current computer. This is suitable for remoting.
      /// </summary>
      /// <value>Host header of the current computer, suitable for remoting.</value>
      string CurrentComputerQualifiedHostName { get; }

      /// <summary>
      /// Gets the computer uuid.
      /// </summary>
      /// <value>The current computer uuid.</value>
      Guid CurrentComputerUuid { get; }

      #endregion

      #region APIs

      /// <summary>
      /// Gets the NetBIOS domain name of the computer.
      /// </summary>
      /// <returns>The netBIOS domain name.</returns>
      string GetComputerNetBIOSDomainName();

      /// <summary>
      /// Converts a WellKnown SID to NT account name.
      /// </summary>
      /// <param name="wellKnownSidType">The type of SID.</param>
      /// <returns>NT account name in the form Domain\Account for the specified WellKnown SID</returns>
      string TranslateWellKnownSidToNTAccountName(System.Security.Principal.WellKnownSidType wellKnownSidType);

      /// <summary>
      /// Retrieve the Uuid of a computer given its SID.
      /// </summary>
      /// <param name="sid">The SID.</param>
      /// <returns>Uuid of the computer.</returns>
      Guid GetUuidOfComputer(System.Security.Principal.SecurityIdentifier sid);

      #endregion
   }
}
