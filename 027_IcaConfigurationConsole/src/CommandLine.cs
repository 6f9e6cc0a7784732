/*
 * Maps command-line switches onto attribute-marked nullable properties, then copies them into a
 * MainDataModel. Parse runs CommandLineParser over this instance, so each property stays null
 * unless its switch was given, and it reports failures as result codes. UpdateDataModel reads
 * those properties and picks the execution mode. For each mode it either copies switch values with
 * defaults or rejects switches that do not apply there. Rejections go through rule helpers that
 * throw InvalidParamUsageException unless NotStrict allows a warning instead. The print methods
 * read the parser results that a failed Parse keeps.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Linq;
using Obrotro;
using Obrotro.Ica.Tools.IcaConfiguration.Logging;
using Obrotro.Ica.Tools.IcaConfiguration.Utils;
using Obrotro.Ica.Tools.IcaConfiguration;
using Obrotro.Ica.Tools;
using Unity;

namespace IcaConfigurationConsole
{
    internal sealed class CommandLine
    {
        /// <summary>
        /// Scope name passed to every LogFunction call, so this class's log entries carry one
        /// label.
        /// </summary>
        private const string ClassName = "CommandLine";
        private readonly IUnityContainer _container;
        /// <summary>
        /// Kept only when Parse returns a failure code, so the print methods can list the offending
        /// arguments; a successful Parse sets it back to null.
        /// </summary>
        private CommandLineParserResults _parserResults;
        private readonly ILogger _logger;

        private const string InvalidServerCharacters = "`~!@#$%^&*()=+_[]{}\\|;:'\"<>/?,";

        /// <summary>
        /// The logger is resolved once at construction, so an ILogger registration must exist in
        /// the container before this class is built.
        /// </summary>
        public CommandLine(IUnityContainer container)
        {
            _container = container;
            _logger = _container.Resolve<ILogger>();
        }

        public CommandlineResult Parse(string[] args)
        {
            using (_logger.LogFunction(ClassName,"Parse"))
            {
                // The parser writes each matched switch into the attribute-marked property of this
                // object.
                _parserResults = CommandLineParser.Parse(this, args);

                // No recognised switch at all, including an empty args array, turns help on; this
                // is set even when the call goes on to return Successful.
                if (_parserResults.MatchedParameters.Count() == 0)
                {
                    NeedsHelp = true;
                }

                // Invalid parameters are checked before unmatched ones, so args containing both
                // yield InvalidParameters.
                if (_parserResults.InvalidParameters.Count() > 0)
                {
                    return CommandlineResult.InvalidParameters;
                }
                if (_parserResults.UnmatchedParameters.Count() > 0)
                {
                    return CommandlineResult.UnmatchedParameters;
                }

                // Success drops the results, so the print methods must not be called after this
                // return.
                _parserResults = null;
                return CommandlineResult.Successful;
            }
        }

        /// <summary>
        /// These nullable switches stay null when absent, which lets an explicit False be told
        /// apart from a switch that was not given.
        /// </summary>
        [CommandLineParameter(Name = ("Help"), ShortName = ("?"))]
        public bool? NeedsHelp { get; set; }

        [CommandLineParameter(Name = ("Pause"))]
        public bool? Pause { get; set; }

        [CommandLineParameter(Name = ("Confirm"))]
        public bool? Confirm { get; set; }

        [CommandLineParameter(Name = ("NotStrict"))]
        public bool? NotStrict { get; set; }

        /// <summary>
        /// Read only through GetOptionalExecutionMode, which maps the text to an ExecutionMode
        /// regardless of letter case.
        /// </summary>
        [CommandLineParameter(Name = ("ExecutionMode"))]
        private string OperationMode { get; set; }

        [CommandLineParameter(Name = ("ObrotroAdministratorAccount"))]
        private string ObrotroAdministratorAccount { get; set; }

        [CommandLineParameter(Name = ("Remoting"))]
        private bool? Remoting { get; set; }

        [CommandLineParameter(Name = ("AddUsersGroupToRemoteDesktopUserGroup"))]
        private bool? AddUsersGroupToRemoteDesktopUserGroup { get; set; }

        [CommandLineParameter(Name = ("AddAuthenticatedUsersToRemoteDesktopUserGroup"))]
        private bool? AddAuthenticatedUsersToRemoteDesktopUserGroup { get; set; }

        /// <summary>
        /// The switch spelling differs from the property: /ENABLE_FIREWALL_PORT fills
        /// EnableBrokerPorts, which CheckParams copies into EnableFirewallPorts.
        /// </summary>
        [CommandLineParameter(Name = ("ENABLE_FIREWALL_PORT"))]
        private bool? EnableBrokerPorts { get; set; }

        [CommandLineParameter(Name = ("ENABLE_HDX_UDP_PORT"))]
        private bool? EnableUDPPorts { get; set; }

        [CommandLineParameter(Name = ("ENABLE_REAL_TIME_TRANSPORT"))]
        private bool? EnableRealTimeTransport { get; set; }

        [CommandLineParameter(Name = ("ENABLE_SSL_PORT"))]
        private bool? EnableSSLPort { get; set; }

        [CommandLineParameter(Name = ("ENABLE_DTLS_PORT"))]
        private bool? EnableDTLSPort { get; set; }

        [CommandLineParameter(Name = ("ENABLE_FRAMEHAWK_PORT"))]
        private bool? EnableFrameHawkPort { get; set; }

        [CommandLineParameter(Name = ("ENABLE_UPSSERVER_PORT"))]
        private bool? EnableUpsServerPort { get; set; }
        
        /// <summary>
        /// Read the command line options and set the corresponding fields in the data model
        /// </summary>
        public void UpdateDataModel(MainDataModel dataModel)
        {
            using (_logger.LogFunction(ClassName, "UpdateDataModel"))
            {
                dataModel.ExecutionMode = GetOptionalExecutionMode();
                dataModel.IsCommandLineExecution = true;

                // Configure and Reconfigure take the port and remote-desktop switches. The four
                // maintenance modes forbid all of them. ConfigureUpsServer accepts only the UPS
                // server port switch. Any other mode value sets nothing further.
                switch (dataModel.ExecutionMode)
                {
                    case ExecutionMode.Configure:
                        CheckParams(dataModel);
                        break;

                    case ExecutionMode.Reconfigure:
                        CheckParams(dataModel);
                        break;

                    case ExecutionMode.DumpConfiguration:
                        SetUpgradeParams();
                        break;

                    case ExecutionMode.Upgrade:
                        SetUpgradeParams();
                        break;

                    case ExecutionMode.Cleanup:
                        SetUpgradeParams();
                        break;

                    case ExecutionMode.PreCleanup:
                        SetUpgradeParams();
                        break;

                    case ExecutionMode.ConfigureUpsServer:
                        CheckConfigureUpsServerParams(dataModel);
                        break;
                }
            }
        }

        /// <summary>
        /// Used by DumpConfiguration, Upgrade, Cleanup and PreCleanup, none of which take a port or
        /// remote-desktop switch; giving any of them throws unless NotStrict is set.
        /// </summary>
        private void SetUpgradeParams()
        {
            ShouldNotBeDefined(() => EnableBrokerPorts);
            ShouldNotBeDefined(() => EnableUDPPorts);
            ShouldNotBeDefined(() => EnableRealTimeTransport);
            ShouldNotBeDefined(() => EnableSSLPort);
            ShouldNotBeDefined(() => EnableDTLSPort);
            ShouldNotBeDefined(() => EnableFrameHawkPort);
            ShouldNotBeDefined(() => EnableUpsServerPort);

            ShouldNotBeDefined(() => AddUsersGroupToRemoteDesktopUserGroup);
            ShouldNotBeDefined(() => AddAuthenticatedUsersToRemoteDesktopUserGroup);
        }

        /// <summary>
        /// Each port switch is copied as given; when absent, the ports the help text documents as
        /// True default to true and the others to false.
        /// </summary>
        private void CheckParams(MainDataModel model)
        {
            model.ConfigurationData.EnableFirewallPorts = GetOptionParam(() => EnableBrokerPorts, true);
            model.ConfigurationData.EnableUDPPorts = GetOptionParam(() => EnableUDPPorts, true);
            model.ConfigurationData.EnableRealTimeTransport = GetOptionParam(() => EnableRealTimeTransport, true);
            model.ConfigurationData.EnableSSLPort = GetOptionParam(() => EnableSSLPort, true);
            model.ConfigurationData.EnableDTLSPort = GetOptionParam(() => EnableDTLSPort, true);
            // With no switch given, FrameHawk and UPS server ports come out false, while a missing
            // /ENABLE_SSL_PORT still gives EnableSSLPort true.
            model.ConfigurationData.EnableFrameHawkPort = GetOptionParam(() => EnableFrameHawkPort, false);
            model.ConfigurationData.EnableUpsServerPort = GetOptionParam(() => EnableUpsServerPort, false);
            SetRemoteDesktopUsers(model);
        }

        /// <summary>
        /// Accepts only the UPS server port switch, copied with a default of false; the other port
        /// switches and both remote-desktop switches are rejected as in SetUpgradeParams.
        /// </summary>
        private void CheckConfigureUpsServerParams(MainDataModel model)
        {
            ShouldNotBeDefined(() => EnableBrokerPorts);
            ShouldNotBeDefined(() => EnableUDPPorts);
            ShouldNotBeDefined(() => EnableRealTimeTransport);
            ShouldNotBeDefined(() => EnableSSLPort);
            ShouldNotBeDefined(() => EnableDTLSPort);
            ShouldNotBeDefined(() => EnableFrameHawkPort);

            model.ConfigurationData.EnableUpsServerPort = GetOptionParam(() => EnableUpsServerPort, false);

            ShouldNotBeDefined(() => AddUsersGroupToRemoteDesktopUserGroup);
            ShouldNotBeDefined(() => AddAuthenticatedUsersToRemoteDesktopUserGroup);
        }

        private ExecutionMode GetOptionalExecutionMode()
        {
            using (var functionLogger = _logger.LogFunction<ExecutionMode>(ClassName, "GetOptionalExecutionMode"))
            {
                // The start value is also the fallback. A missing switch yields an empty string
                // and an unrecognised value matches no case; both leave Configure.
                var result = ExecutionMode.Configure;
                // Lowercasing makes the match case-insensitive; for example, PreCleanUp as printed
                // in the help text becomes "precleanup" and selects PreCleanup.
                switch (GetOptionParam(() => OperationMode).ToLower())
                {
                    case "configure": result = ExecutionMode.Configure; break;
                    case "reconfigure": result = ExecutionMode.Reconfigure; break;
                    case "dumpconfiguration": result = ExecutionMode.DumpConfiguration; break;
                    case "upgrade": result = ExecutionMode.Upgrade; break;
                    case "cleanup": result = ExecutionMode.Cleanup; break;
                    case "precleanup": result = ExecutionMode.PreCleanup; break;
                    case "configureupsserver": result = ExecutionMode.ConfigureUpsServer; break;
                }
                functionLogger.ReturnValue = result;
                return result;
            }
        }

        private void SetRemoteDesktopUsers(MainDataModel model)
        {
            using (_logger.LogFunction(ClassName,"SetRemoteDesktopUsers"))
            {
                // The Users group is added unless the switch says False. The Authenticated Users
                // group below uses the one-argument overload, so it defaults to false and is added
                // only on an explicit True.
                model.AddUsersGroupToRemoteDesktopUserGroup = GetOptionParam
                    (() => AddUsersGroupToRemoteDesktopUserGroup, true);
                model.AddAuthenticatedUsersToRemoteDesktopUserGroup = GetOptionParam
                    (() => AddAuthenticatedUsersToRemoteDesktopUserGroup);
            }
        }

        /// <summary>
        /// The account switch is required. An account with no domain part is rebuilt with the local
        /// machine name as its domain, so a bare user name becomes a local account.
        /// </summary>
        private void SetObrotroAdminAccount(MainDataModel model)
        {
            using (_logger.LogFunction(ClassName,"SetObrotroAdminAccount"))
            {
                var account = GetRequiredParam(() => ObrotroAdministratorAccount);

                if (string.IsNullOrEmpty(AccountUtil.GetDomainName(account)))
                {
                    account = AccountUtil.CreateAccount(AccountUtil.GetUserName(account), Environment.MachineName);
                }

                model.ObrotroAdministratorAccount = account;
            }
        }

        /// <summary>
        /// Treats default(T) as missing, which for a bool? switch means absent; the exception
        /// carries the property name taken from the expression.
        /// </summary>
        private T GetRequiredParam<T>(Expression<Func<T>> expr)
        {
            var value = expr.Compile()();
            if (Equals(value, default(T)))
            {
                var exception = new RequiredParamMissingException(TypeInspection.NameOf(expr));
                _logger.LogException(exception);
                throw exception;
            }
            return value;
        }

        /// <summary>
        /// Chosen over the generic overload for string properties. Null and empty both count as
        /// missing, and a present value has environment variables such as %COMPUTERNAME% expanded
        /// before it is returned.
        /// </summary>
        private string GetRequiredParam(Expression<Func<string>> expr)
        {
            var value = expr.Compile()();
            if (String.IsNullOrEmpty(value))
            {
                var exception = new RequiredParamMissingException(TypeInspection.NameOf(expr));
                _logger.LogException(exception);
                throw exception;
            }
            return Environment.ExpandEnvironmentVariables(value);
        }

        /// <summary>
        /// These overloads take plain delegates rather than expressions because they need only the
        /// value, never a parameter name for an error.
        /// </summary>
        private static string GetOptionParam(Func<string> func)
        {
            return GetOptionParam(func, String.Empty);
        }

        /// <summary>
        /// An empty string counts as absent, the same as null, so an empty value falls back to the
        /// default.
        /// </summary>
        private static string GetOptionParam(Func<string> func, string defaultValue)
        {
            var result = func();
            return !String.IsNullOrEmpty(result) ? result : defaultValue;
        }

        private static T GetOptionParam<T>(Func<T?> func) where T : struct
        {
            return GetOptionParam(func, default(T));
        }

        /// <summary>
        /// Only null counts as absent; an explicit false passes through, so /ENABLE_SSL_PORT:False
        /// gives false despite the default of true.
        /// </summary>
        private static T GetOptionParam<T>(Func<T?> func, T defaultValue) where T : struct
        {
            var result = func();
            return (result != null) ? result.Value : defaultValue;
        }

        /// <summary>
        /// Any non-default value counts as defined, and for bool? that includes false, so
        /// /ENABLE_SSL_PORT:False under Upgrade still violates. Under NotStrict the message goes to
        /// the console and the log and processing continues; otherwise InvalidParamUsageException
        /// is logged and thrown.
        /// </summary>
        private void ShouldNotBeDefined<T>(Expression<Func<T>> expr)
        {
            if (!Equals(expr.Compile()(), default(T)))
            {
                var paramName = TypeInspection.NameOf(expr);
                var message = Strings.ShouldNotBeDefined(paramName);
                if (NotStrict == true)
                {
                    Console.WriteLine(message);
                    _logger.LogWarning(message);
                }
                else
                {
                    var exception = new InvalidParamUsageException(paramName, message);
                    _logger.LogException(exception);
                    throw exception;
                }
            }
        }
        
        /// <summary>
        /// Fires whenever the first parameter is set; the second expression is read only for its
        /// name in the message. isOverridable decides whether NotStrict may turn the error into a
        /// warning.
        /// </summary>
        private void CanNotUseWith<TUse, TWith>(Expression<Func<TUse>> useParam, Expression<Func<TWith>> withParam, bool isOverridable)
        {
            if (!Equals(useParam.Compile()(), default(TUse)))
            {
                var useParamName = TypeInspection.NameOf(useParam);
                var withParamName = TypeInspection.NameOf(withParam);

                var overrideFlag = isOverridable ? Strings.Override : String.Empty;

                var strErr = Strings.CanNotUseWith(useParamName, withParamName, overrideFlag);
                HandleInvalidParamUsage(isOverridable, useParamName, strErr);
            }
        }

        /// <summary>
        /// Fires whenever the child parameter is set; the parent expression supplies only its name
        /// for the message.
        /// </summary>
        private void MustUsedWith<TC, TP>(Expression<Func<TC>> childParam, Expression<Func<TP>> parentParam, bool isOverridable)
        {
            if (!Equals(childParam.Compile()(), default(TC)))
            {
                var parentName = TypeInspection.NameOf(parentParam);
                var childName = TypeInspection.NameOf(childParam);

                var overrideFlag = isOverridable ? Strings.Override : String.Empty;

                var message = Strings.MustUsedWith(parentName, childName, overrideFlag);
                HandleInvalidParamUsage(isOverridable, childName, message);
            }
        }

        private void CanOnlyUseWhen<TC>(Expression<Func<TC>> childParam,
            Expression<Func<bool?>> parentParam, bool whenParentIs, bool isOverridable)
        {
            var child = childParam.Compile()();
            var parentValue = parentParam.Compile()();

            // An absent parent counts as false. For example, with the child set, a null parent and
            // whenParentIs true, parent is false, so the usage is invalid; with whenParentIs false
            // the same input passes.
            var parent = (parentValue.HasValue && parentValue.Value);
            if (!Equals(child, default(TC)) && (parent != whenParentIs))
            {
                var parentName = TypeInspection.NameOf(parentParam);
                var childName = TypeInspection.NameOf(childParam);

                var overrideFlag = isOverridable ? Strings.Override : String.Empty;

                var message = Strings.CanOnlyUseWhen(parentName, whenParentIs.ToString(), childName, overrideFlag);

                HandleInvalidParamUsage(isOverridable, childName, message);
            }
        }

        /// <summary>
        /// Unlike ShouldNotBeDefined, only overridable violations can be downgraded, and a
        /// downgraded one is written to the log only, not to the console.
        /// </summary>
        private void HandleInvalidParamUsage(bool isOverridable, string paramName, string message)
        {
            if (isOverridable && NotStrict == true)
            {
                _logger.LogWarning(message);
            }
            else
            {
                var exception = new InvalidParamUsageException(paramName, message);
                _logger.LogException(exception);
                throw exception;
            }
        }

        /// <summary>
        /// Needs the results kept by a Parse that returned InvalidParameters; each entry goes to
        /// both the log and the console.
        /// </summary>
        public void PrintInvalidCommandLineOptions()
        {
            _logger.WriteLine();
            _logger.WriteLine(Strings.InvalidCommandLineOptions_Header);
            Console.WriteLine();
            Console.WriteLine(Strings.InvalidCommandLineOptions_Header);
            foreach (var s in _parserResults.InvalidParameters)
            {
                _logger.WriteLine(s);
                Console.WriteLine(s);
            }
        }

        /// <summary>
        /// Needs the results kept by a Parse that returned UnmatchedParameters; output follows the
        /// same log-plus-console pattern.
        /// </summary>
        public void PrintUnmatchedParameters()
        {
            _logger.WriteLine();
            _logger.WriteLine(Strings.UnknownCommandLineOptions_Header);
            Console.WriteLine();
            Console.WriteLine(Strings.UnknownCommandLineOptions_Header);
            foreach (var s in _parserResults.UnmatchedParameters)
            {
                _logger.WriteLine(s);
                Console.WriteLine(s);
            }
        }

        /// <summary>
        /// Static, so it can be shown without a parsed instance; the text is fixed and does not
        /// depend on any parsed value.
        /// </summary>
        public static void ShowHelp()
        {
            Console.WriteLine();
            Console.WriteLine("Agent Config Options:");
            Console.WriteLine();
            Console.WriteLine("/NotStrict");
            Console.WriteLine("/Confirm");
            Console.WriteLine("/Pause");
            Console.WriteLine("/Log:<log file>");
            Console.WriteLine("/ExecutionMode:<Configure | Reconfigure | DumpConfiguration | Upgrade | PreCleanUp | CleanUp> (Default:Configure)");
            Console.WriteLine("/SITE_GUID:<Site Guid>");
            Console.WriteLine("/CONTROLLERS:<List of Controllers>");
            Console.WriteLine("/ENABLE_FIREWALL_PORT:[True | False] (Default:True)");
            Console.WriteLine("/ENABLE_HDX_UDP_PORT:[True | False] (Default:True)");
            Console.WriteLine("/ENABLE_REAL_TIME_TRANSPORT:[True | False] (Default:True)");
            Console.WriteLine("/ENABLE_SSL_PORT:[True | False] (Default:True)");
            Console.WriteLine("/ENABLE_DTLS_PORT:[True | False] (Default:True)");
            Console.WriteLine("/ENABLE_FRAMEHAWK_PORT:NOTE This command line parameter has been deprecated."); 
            Console.WriteLine("/AddUsersGroupToRemoteDesktopUserGroup:[True | False] (Default:True)");
            Console.WriteLine("/AddAuthenticatedUsersToRemoteDesktopUserGroup:[True | False] (Default:False)");
            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine("Return Codes:");
            Console.WriteLine();
            Console.WriteLine("0 - Success");
            Console.WriteLine("1 - Invalid Command-line options");
            Console.WriteLine("2 - Unmatched Parameters");
            Console.WriteLine("3 - Invalid Parameters");
            Console.WriteLine("4 - Commit Failed");
        }


    }
}
