/*
 * Exercises the service SDK's common cmdlet support through a minimal test service.
 * ServiceConstants supplies one Site schema named TestSchema, and near-empty subclasses supply the
 * schemas, the schema provider, the DAL and its wrapper. Each test registers the constants with
 * the static TypeResolver before use and clears them in finally, because the resolver is shared
 * across tests. One test checks the SQL built for a Get filter. Another checks that a SQL login
 * leaves the site store ConfigurationInvalid, and the last checks that with no connection string
 * both the service status and its data store report Unconfigured.
 */
namespace Obrotro.Tests.Part014
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using Microsoft.Win32;
    using Obrotro.Fma.Sdk.Filtering;
    using Obrotro.Fma.Sdk.Registry;
    using Obrotro.Fma.Sdk.ServiceCore;
    using Obrotro.Fma.Sdk.ServiceCore.Common;
    using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    using Obrotro.Fma.Sdk.Utilities.Service;
    using Obrotro.Tests.Accessors;
    using Xunit;
    using CommonConstants = Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.IConstants;

    /// <summary>What a service hands the common cmdlets: its constants, schemas, query schemas and settings.</summary>
    internal sealed class ServiceConstants : Obrotro.Fma.Sdk.ServiceCore.IConstants
    {
        public Version ServiceVersion => new Version(1, 0);
        public string TargetService => "Test";
        public string DBUpgradeScriptsFolder => ".";
        public IDictionary<string, Guid> DatabaseFeatures { get; } = new Dictionary<string, Guid>();
        public ICollection<Guid> MandatoryDatabaseFeatures => null;
        public ICollection<Guid> OptionalDatabaseFeatures => null;
        public ServiceUpgradeInfo UpgradeInfo => null;
        public string ServiceType => "Test";
        public string ServiceInstanceName => "Test";
        public string ServiceRegistryName => "Test";
        public string ServiceDisplayName => "Test Service";
        public IDictionary<Type, string> WcfEndpoints { get; } = new Dictionary<Type, string>();
        public string SiteSchemaName => "TestSchema";
        public ICollection<string> SdkSchemaFeatures { get; } = new List<string>();
        /// <summary>
        /// The single 'Site' entry supplies the store name and schema name that the last test reads
        /// back from GetDataStore.
        /// </summary>
        public IDictionary<string, ISchemaDefinition> SchemaDefinitions { get; } = new Dictionary<string, ISchemaDefinition>
        {
            { "Site", new SchemaDefinition { Name = "TestSchema", Version = new Version(1, 0) } },
        };

        internal sealed class SchemaDefinition : ISchemaDefinition
        {
            public string Name { get; set; }
            public Version Version { get; set; }
        }
    }

    internal sealed class ServiceSchemas : CommonGetSchemas
    {
    }

    internal sealed class ServiceSchemaProvider : Obrotro.Fma.Sdk.ServiceCore.SchemaProvider, Obrotro.Fma.Sdk.ServiceCore.ISchemaProvider
    {
        public ServiceSchemaProvider() : base(typeof(ServiceSchemaProvider).Assembly)
        {
        }
    }

    internal sealed class ServiceDal : ServiceCoreDal
    {
    }

    internal sealed class ServiceDalWrapper : Obrotro.Fma.Sdk.ServiceCore.DalWrapper
    {
        /// <summary>
        /// The same DAL object fills both base parameters.
        /// </summary>
        public ServiceDalWrapper(ServiceDal dal) : base(dal, dal)
        {
        }
    }

    /// <summary>A service's logic over the common cmdlets, started as ServiceCoreLogic starts it.</summary>
    internal sealed class ServiceLogic : ServiceCoreLogic
    {
        /// <summary>
        /// The wrapper fills two parameters here, as the DAL does in the wrapper, and the three
        /// nulls leave the remaining arguments unset.
        /// </summary>
        public ServiceLogic(SiteDataStoreConnection site, Obrotro.Fma.Sdk.ServiceCore.ISchemaProvider schemas, ServiceDalWrapper dal)
        {
            this.InitializeServiceCore(site, schemas, dal, dal, null, null, null);
        }

        /// <summary>
        /// The lifecycle overrides are empty; the tests call only the status and data store
        /// queries.
        /// </summary>
        public override void Initialize()
        {
        }

        public override void Terminate()
        {
        }

        public override ReturnRecord TestDatabaseAccess() => null;
    }

    internal sealed class ServiceSettings : RegistrySettings
    {
        /// <summary>
        /// A machine key: the tests write ConnectionString here and delete the whole key
        /// afterwards.
        /// </summary>
        public const string Key = @"SOFTWARE\Obrotro\Test014";

        public ServiceSettings() : base(Key, true)
        {
        }
    }

    [Collection("Registry")]
    public class CommonCmdletsTests
    {
        [Fact]
        public void CommonGetFilterBuildsTheQueryOfTheOperationSchema()
        {
            // Registered before any schema is built and cleared in finally, so the static instance
            // does not carry over into other tests.
            TypeResolver<CommonConstants>.Instance = new ServiceConstants();
            try
            {
                var schemas = new ServiceSchemas();
                // The GetService operation has a schema, while the GetTask lookup at the end
                // returns null.
                IQuerySchema service = schemas.GetSchema(FactoryGet.GetService, null);
                // Offset 10 and page size 50 become 'offset 10 rows fetch next 50 rows only';
                // Property limits the select list to the two columns, DNSName becomes the @DNSName
                // parameter, and the '$filter' entry leaves no trace in the expected SQL.
                var query = FilteringLogic.BuildQuery(service, new Dictionary<string, object>
                {
                    { "DNSName", "ddc1.example" }, { "$filter", "x" }, { "Property", new[] { "DNSName", "CurrentState" } },
                }, 10, 50);

                Assert.Equal("select SV.DNSName as [DNSName], SV.CurrentState as [CurrentState] from TestSchema.ServiceView SV"
                             + " where SV.DNSName = @DNSName order by SV.Uid offset 10 rows fetch next 50 rows only", query.Sql);
                // The count query keeps the where clause but drops the column list, the ordering
                // and the paging.
                Assert.Equal("select count(*) from TestSchema.ServiceView SV where SV.DNSName = @DNSName", query.CountSql);
                Assert.Equal("ddc1.example", query.Parameters["@DNSName"]);
                // Owner is not a filterable property of this schema, so building the query throws
                // FilteringException.
                Assert.Throws<FilteringException>(() => FilteringLogic.BuildQuery(service, new Dictionary<string, object> { { "Owner", "x" } }, 0, 1));
                Assert.Null(schemas.GetSchema(FactoryGet.GetTask, null));
            }
            finally
            {
                TypeResolver<CommonConstants>.Instance = null;
            }
        }

        /// <summary>The site data store refuses a SQL login (the DAL allows integrated security only): Open fails and
        /// the store reports ConfigurationInvalid.</summary>
        [Fact]
        public void ASqlLoginIsAnInvalidSiteConfiguration()
        {
            try
            {
                // Written before the connection object is created, so ServiceSettings finds the
                // value when it reads the key.
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + ServiceSettings.Key, "ConnectionString", "Server=127.0.0.1,1;Database=Site;User ID=sa;Password=x");
                var site = new SiteDataStoreConnection("Test", new ServiceConstants().SchemaDefinitions, new ServiceSettings(), null);
                Assert.False(site.Open());
                Assert.Equal(ServiceStatus.ConfigurationInvalid, site.Status);
                Assert.False(site.IsOpen);
            }
            finally
            {
                // With false, DeleteSubKeyTree does not throw when the key is already gone.
                Registry.LocalMachine.DeleteSubKeyTree(ServiceSettings.Key, false);
                PolicyValues.Prune(ServiceSettings.Key);
            }
        }

        /// <summary>What a service's installer does: the DAL's performance counters, under the service's name.</summary>
        private static void InstallPerformanceCounters(string category)
        {
            // Created at most once per machine, because PerformanceCounterCategory.Create throws
            // for a category that already exists.
            if (!PerformanceCounterCategory.Exists(category))
            {
                var counters = new CounterCreationDataCollection();
                foreach (var name in new[] { "Database Connected", "Database Transactions/sec", "Database Transaction Errors/sec" })
                {
                    counters.Add(new CounterCreationData(name, name, PerformanceCounterType.NumberOfItems32));
                }

                // An AverageTimer32 counter must be followed directly by its AverageBase counter,
                // so these two adds must stay in this order.
                counters.Add(new CounterCreationData("Database Avg. Transaction Time", string.Empty, PerformanceCounterType.AverageTimer32));
                counters.Add(new CounterCreationData("Database Avg. Transaction Time Base", string.Empty, PerformanceCounterType.AverageBase));
                PerformanceCounterCategory.Create(category, category, PerformanceCounterCategoryType.SingleInstance, counters);
            }
        }

        /// <summary>No database is reachable: while the registry holds no connection string, the service reports its
        /// site store Unconfigured, as its DAL finds it.</summary>
        [Fact]
        public void GetServiceStatusAndGetDataStoreReportTheSiteStore()
        {
            var constants = new ServiceConstants();
            TypeResolver<CommonConstants>.Instance = constants;
            TypeResolver<Obrotro.Fma.Sdk.ServiceCore.IConstants>.Instance = constants;
            // A logger store is created only when none is registered, and it is not cleared in
            // finally, so later tests keep using the same one.
            TypeResolver<ILoggerStore>.Instance = TypeResolver<ILoggerStore>.Instance ?? new LoggerStore(FmaNullLog.Instance);
            try
            {
                InstallPerformanceCounters(constants.ServiceRegistryName);
                var dal = new ServiceDal();
                var wrapper = new ServiceDalWrapper(dal);
                var site = new SiteDataStoreConnection("Test", constants.SchemaDefinitions, new ServiceSettings(), wrapper);
                var schemas = new ServiceSchemaProvider();
                // The order used here: the DAL is initialized with the site and schemas, then the
                // logic is built over the same objects, then site.Load runs.
                dal.Initialize(site, schemas, null, null, FmaNullLog.Instance, FmaNullLog.Instance, FmaNullLog.Instance);
                var logic = new ServiceLogic(site, schemas, wrapper);
                // No ConnectionString value is written in this test, which is why the expected
                // status is Unconfigured.
                site.Load();

                logic.GetServiceStatus(out var status, out _);
                Assert.Equal(ServiceStatus.Unconfigured, status);
                logic.GetDataStore(out var stores);
                // Store name, schema name and status are compared as one array, so a mismatch
                // shows all three values.
                Assert.Equal(new object[] { "Site", "TestSchema", ServiceStatus.Unconfigured }, new object[] { stores[0].DataStore, stores[0].SchemaName, stores[0].Status });
            }
            finally
            {
                TypeResolver<CommonConstants>.Instance = null;
                TypeResolver<Obrotro.Fma.Sdk.ServiceCore.IConstants>.Instance = null;
                Registry.LocalMachine.DeleteSubKeyTree(ServiceSettings.Key, false);
                PolicyValues.Prune(ServiceSettings.Key);
            }
        }
    }
}
