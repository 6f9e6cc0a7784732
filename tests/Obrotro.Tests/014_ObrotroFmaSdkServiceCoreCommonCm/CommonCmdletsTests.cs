namespace Obrotro.Tests.Part014
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Win32;
    using Obrotro.Fma.Sdk.Filtering;
    using Obrotro.Fma.Sdk.Registry;
    using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Service;
    using Xunit;

    /// <summary>What a service hands the common cmdlets: its constants, schemas, query schemas and settings.</summary>
    internal sealed class ServiceConstants : IConstants
    {
        public string ServiceType => "Test";
        public string ServiceInstanceName => "Test";
        public string ServiceRegistryName => "Test";
        public string ServiceDisplayName => "Test Service";
        public IDictionary<Type, string> WcfEndpoints { get; } = new Dictionary<Type, string>();
        public string SiteSchemaName => "TestSchema";
        public ICollection<string> SdkSchemaFeatures { get; } = new List<string>();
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

    internal sealed class ServiceSettings : RegistrySettings
    {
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
            TypeResolver<IConstants>.Instance = new ServiceConstants();
            try
            {
                var schemas = new ServiceSchemas();
                IQuerySchema service = schemas.GetSchema(FactoryGet.GetService, null);
                var query = FilteringLogic.BuildQuery(service, new Dictionary<string, object>
                {
                    { "DNSName", "ddc1.example" }, { "$filter", "x" }, { "Property", new[] { "DNSName", "CurrentState" } },
                }, 10, 50);

                Assert.Equal("select SV.DNSName as [DNSName], SV.CurrentState as [CurrentState] from TestSchema.ServiceView SV"
                             + " where SV.DNSName = @DNSName order by SV.Uid offset 10 rows fetch next 50 rows only", query.Sql);
                Assert.Equal("select count(*) from TestSchema.ServiceView SV where SV.DNSName = @DNSName", query.CountSql);
                Assert.Equal("ddc1.example", query.Parameters["@DNSName"]);
                Assert.Throws<FilteringException>(() => FilteringLogic.BuildQuery(service, new Dictionary<string, object> { { "Owner", "x" } }, 0, 1));
                Assert.Null(schemas.GetSchema(FactoryGet.GetTask, null));
            }
            finally
            {
                TypeResolver<IConstants>.Instance = null;
            }
        }

        /// <summary>No database is reachable: the site data store reads its connection string from the registry, reports
        /// Unconfigured while there is none and ConfigurationInvalid for a SQL login, and opens a connection to a server that does
        /// not answer without probing it.</summary>
        [Fact]
        public void SiteDataStoreStatusFollowsTheRegistry()
        {
            var definitions = new ServiceConstants().SchemaDefinitions;
            try
            {
                var site = new SiteDataStoreConnection("Test", definitions, new ServiceSettings(), null);
                Assert.True(site.Load());
                Assert.Equal(ServiceStatus.Unconfigured, site.Status);

                const string Server = "Server=127.0.0.1,1;Database=Site;Connect Timeout=1;";
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + ServiceSettings.Key, "ConnectionString", Server + "User ID=sa;Password=x");
                site = new SiteDataStoreConnection("Test", definitions, new ServiceSettings(), null);
                Assert.False(site.Open());
                Assert.Equal(ServiceStatus.ConfigurationInvalid, site.Status);
                Assert.False(site.IsOpen);

                Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + ServiceSettings.Key, "ConnectionString", Server + "Integrated Security=True");
                site = new SiteDataStoreConnection("Test", definitions, new ServiceSettings(), null);
                int changes = 0;
                site.ConnectionChanged += (s, e) => changes++;
                Assert.True(site.Open());
                Assert.Equal(1, changes);
                Assert.True(site.IsOpen);
                Assert.Equal(ServiceStatus.Unknown, site.Status);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(ServiceSettings.Key, false);
            }
        }
    }
}
