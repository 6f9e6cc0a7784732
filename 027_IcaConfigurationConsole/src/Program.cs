using System;
using Obrotro.Ica.Tools;
using Obrotro.Ica.Tools.IcaConfiguration;
using Obrotro.Ica.Tools.IcaConfiguration.Logging;
using Unity;

namespace IcaConfigurationConsole
{
    /// <summary>
    /// Return codes: 0 success, 1 invalid command-line options, 2 unmatched parameters,
    /// 3 invalid parameters, 4 commit failed (the configuration engine that commits the model is
    /// not part of this tree, so a run ends once the model is set).
    /// </summary>
    internal static class Program
    {
        internal static int Main(string[] args)
        {
            var logger = new LoggerBuilder().Create(ref args);
            var container = new UnityContainer();
            container.RegisterInstance<ILogger>(logger);

            var commandLine = new CommandLine(container);
            switch (commandLine.Parse(args))
            {
                case CommandlineResult.InvalidParameters:
                    commandLine.PrintInvalidCommandLineOptions();
                    return 1;
                case CommandlineResult.UnmatchedParameters:
                    commandLine.PrintUnmatchedParameters();
                    return 2;
            }

            if (commandLine.NeedsHelp == true)
            {
                CommandLine.ShowHelp();
                return 0;
            }

            var dataModel = new MainDataModel();
            try
            {
                commandLine.UpdateDataModel(dataModel);
            }
            catch (Exception e) when (e is InvalidParamUsageException || e is RequiredParamMissingException)
            {
                Console.WriteLine(e.Message);
                return 3;
            }

            logger.WriteLine("ExecutionMode " + dataModel.ExecutionMode);
            return 0;
        }
    }
}
