/*
 * Represents each installer product as one shared object keyed by its registry name. It maps that
 * name to the product's setup directory and to its ARP display name. Every static product property
 * goes through GetInstance, which creates an instance on first request and stores it in the shared
 * Instances dictionary, so later requests for the same product return the same reference. The
 * constructor is private and Equals is not overridden, so comparing two ProductName values
 * compares references; that works because each name yields one instance. The key string itself is
 * returned by ToString and MetaInstallerVersionRepositoryName, and ServerMetaInstallerComponent
 * uses it to build registry paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller
{
    public class ProductName
    {
        /// <summary>
        /// Each constant is used three ways: as the Instances key, as a switch label in both
        /// mapping properties, and as the string ToString returns, so renaming one also changes
        /// every registry path built from it.
        /// </summary>
        private const string ServerKeyName = "Obrotro Desktop Delivery Controller";
        private const string VDAKeyName = "Obrotro Virtual Desktop Agent";
        private const string PrintServerKeyName = "Obrotro Universal Print Server";
		private const string UserCredentialKeyName = "Obrotro User Credential Service";
        private const string RemotePCKeyName = "Obrotro Remote PC Access Desktop Agent";
        private const string SSPRKeyName = "Obrotro Self Service Password Reset";
        private const string SRKeyName = "Obrotro Session Recording";
		private const string ConnectorKeyName = "Obrotro Connector Service";
        private const string UnknownKeyName = "Unknown";

        /// <summary>
        /// Shared by all callers and filled lazily by GetInstance, which is only ever called with
        /// the key constants; entries are never removed, so it holds at most one instance per
        /// constant.
        /// </summary>
        private static readonly Dictionary<string, ProductName> Instances = new Dictionary<string, ProductName>();

        private readonly string _value;

        private ProductName(string value)
        {
            _value = value;
        }

        /// <summary>
        /// Matches the key against the constants to pick the setup directory. Every constant has a
        /// case, and Unknown returns a fixed string rather than throwing, so the
        /// MetaInstallerException below is reached only if a new key constant is added without a
        /// matching case.
        /// </summary>
        public string MetaInstallerInstallationDirectory
        {
            get
            {
                switch (_value)
                {
                    case ServerKeyName:
                        return "RalveVanServerSetup";
                    case VDAKeyName:
                        return "RalveVanVdaSetup";
                    case PrintServerKeyName:
                        return "RalveVanPrintServerSetup";
		            case UserCredentialKeyName:
                        return "RalveVanUserCredentialServiceSetup";
                    case RemotePCKeyName:
                        return "RalveVanRemotePcSetup";
                    case SSPRKeyName:
                        return "RalveVanSSPRSetup";
                    case SRKeyName:
                        return "RalveVanSRSetup";
		            case ConnectorKeyName:
                        return "RalveVanConnectorSetup";
                    case UnknownKeyName:
                        return "Echo 'Unknown installer'";
                }
                throw new MetaInstallerException(string.Format("No installation directory set for product '{0}'", _value), "");
            }
        }

        /// <summary>
        /// Builds the ARP name by passing the media's major version to a resource format string
        /// chosen by product and, for most products, by MetaInstallerApplication.ApplicationType.
        /// </summary>
        public string MetaInstallerArpName
        {
            get
            {
                // The version is read before the switch, so it is fetched even for Unknown, which
                // has no case below and ends in the ArgumentException.
                var installerVersion = MetaInstallerComponent.GetMediaVersion(true);
                // Invariant culture keeps the digits independent of the machine's regional
                // settings; a Major of 7 becomes "7", passed as the only format argument.
                var majorVersion = string.Format(CultureInfo.InvariantCulture, "{0}", installerVersion.Major);
                switch (_value)
                {
                    case ServerKeyName:
                        // Only the server tells the cloud edition apart. Any application type
                        // other than XenApp or RalveVanCloud gets the RalveVan name.
                        switch (MetaInstallerApplication.ApplicationType)
                        {
                            case MetaInstallerApplication.MetainstallerApplicationType.XenApp:
                                return string.Format(CultureInfo.InvariantCulture, Resources.XenAppServerARPName, majorVersion);
                            case MetaInstallerApplication.MetainstallerApplicationType.RalveVanCloud:
                                return string.Format(CultureInfo.InvariantCulture, Resources.RalveVanCloudServerARPName, majorVersion);
                            default:
                                return string.Format(CultureInfo.InvariantCulture, Resources.RalveVanServerARPName, majorVersion);
                        }
                    case VDAKeyName:
                        // The remaining products choose only between XenApp and RalveVan. The
                        // cloud edition and any other type get the RalveVan resource.
                        return string.Format(CultureInfo.InvariantCulture, MetaInstallerApplication.ApplicationType == MetaInstallerApplication.MetainstallerApplicationType.XenApp ? 
                                                                    Resources.XenAppVdaARPName : Resources.RalveVanVdaARPName, majorVersion);
                    case PrintServerKeyName:
                        return string.Format(CultureInfo.InvariantCulture, MetaInstallerApplication.ApplicationType == MetaInstallerApplication.MetainstallerApplicationType.XenApp ? 
                                                                    Resources.XenAppPrintServerARPName : Resources.RalveVanPrintServerARPName, majorVersion);
                    case UserCredentialKeyName:
                        return string.Format(CultureInfo.InvariantCulture, MetaInstallerApplication.ApplicationType == MetaInstallerApplication.MetainstallerApplicationType.XenApp ?
                                                                    Resources.XenAppUserCredentialARPName : Resources.RalveVanUserCredentialARPName, majorVersion);
                    case RemotePCKeyName:
                        return string.Format(CultureInfo.InvariantCulture, MetaInstallerApplication.ApplicationType == MetaInstallerApplication.MetainstallerApplicationType.XenApp ?
                                                                    Resources.XenAppRemotePcARPName : Resources.RalveVanRemotePcARPName, majorVersion);
                    case SSPRKeyName:
                        return string.Format(CultureInfo.InvariantCulture, MetaInstallerApplication.ApplicationType == MetaInstallerApplication.MetainstallerApplicationType.XenApp ?
                                                                    Resources.XenAppSSPRARPName : Resources.RalveVanSSPRARPName, majorVersion);
                    case SRKeyName:
                        return string.Format(CultureInfo.InvariantCulture, MetaInstallerApplication.ApplicationType == MetaInstallerApplication.MetainstallerApplicationType.XenApp ?
                                                                    Resources.XenAppSRARPName : Resources.RalveVanSRARPName, majorVersion);
                    case ConnectorKeyName:
                        return string.Format(CultureInfo.InvariantCulture, MetaInstallerApplication.ApplicationType == MetaInstallerApplication.MetainstallerApplicationType.XenApp ?
                                                                    Resources.XenAppConnectorARPName : Resources.RalveVanConnectorARPName, majorVersion);
                }
                // Unknown has no case here, unlike in MetaInstallerInstallationDirectory, so
                // ProductName.Unknown.MetaInstallerArpName ends here with an ArgumentException
                // unless GetMediaVersion throws first.
                throw new ArgumentException(string.Format("No ARP name set for product '{0}'", _value));
            }
        }

        /// <summary>
        /// The name of the product as used by Metainstaller's VersionRepository
        /// </summary>
        public string MetaInstallerVersionRepositoryName
        {
            get
            {
                return _value;
            }
        }

        /// <summary>
        /// Returns the raw key, which ServerMetaInstallerComponent appends to registry paths, so
        /// this text is exactly the key constant.
        /// </summary>
        public override string ToString()
        {
            return _value;
        }

        /// <summary>
        /// Each static product property returns the cached instance for its key, so repeated calls
        /// give the same reference and can be compared with ==, which for this type compares
        /// references.
        /// </summary>
        public static ProductName Vda
        {
            get
            {
                return GetInstance(VDAKeyName);
            }
        }

        public static ProductName Server
        {
            get
            {
                return GetInstance(ServerKeyName);
            }
        }

        public static ProductName PrintServer
        {
            get
            {
                return GetInstance(PrintServerKeyName);
            }
        }
        
        /// <summary>
        /// Unknown has a setup-directory entry but no ARP name, so of the two mapping properties
        /// only MetaInstallerInstallationDirectory succeeds for it.
        /// </summary>
        public static ProductName Unknown
        {
            get
            {
                return GetInstance(UnknownKeyName);
            }
        }
        
        public static ProductName UserCredential
        {
            get
            {
                return GetInstance(UserCredentialKeyName);
            }
        }

        public static ProductName RemotePC
        {
            get
            {
                return GetInstance(RemotePCKeyName);
            }
        }

        public static ProductName SSPR
        {
            get
            {
                return GetInstance(SSPRKeyName);
            }
        }

        public static ProductName SR
        {
            get
            {
                return GetInstance(SRKeyName);
            }
        }

		public static ProductName Connector
		{
			get
			{
				return GetInstance(ConnectorKeyName);
			}
		}

        /// <summary>
        /// The first call for a name creates and stores the instance, and every later call for that
        /// name returns the stored one, which is what makes reference comparison of ProductName
        /// values valid.
        /// </summary>
        private static ProductName GetInstance(string name)
        {
            ProductName instance;
            if (Instances.TryGetValue(name, out instance))
            {
                return instance;
            }
            instance = new ProductName(name);
            // Indexer assignment rather than Add, so storing a present key would overwrite instead
            // of throwing; after the miss above the key is absent here anyway.
            Instances[name] = instance;
            return instance;
        }
    }
}
