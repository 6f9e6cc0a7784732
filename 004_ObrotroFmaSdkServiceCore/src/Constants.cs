/*
 * Lists the schema features known to the SDK and declares the constants a service supplies:
 * version, target, upgrade script folder and database feature GUIDs split into mandatory and
 * optional sets.
 */
using System;
using System.Collections.Generic;
using Obrotro.Fma.Sdk.Utilities.Service;

namespace Obrotro.Fma.Sdk.ServiceCore
{
    public enum SdkSchemaFeature
    {
        SiteServices,
        EnvTest
    }

    public interface IConstants : CommonCmdlets.IConstants
    {
        Version ServiceVersion { get; }
        string TargetService { get; }
        string DBUpgradeScriptsFolder { get; }

        IDictionary<string, Guid> DatabaseFeatures { get; }
        ICollection<Guid> MandatoryDatabaseFeatures { get; }
        ICollection<Guid> OptionalDatabaseFeatures { get; }
        ServiceUpgradeInfo UpgradeInfo { get; }
    }
}
