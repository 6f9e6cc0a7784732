/*
 * Turns a polled broker Application record, keyed by UUID, into an Application model. The
 * application type text goes through ConvertEnum with Other as its fallback value, the executable
 * path has its environment variables expanded, and the associated desktop group ids become stub
 * DesktopGroup entities that carry only an id.
 */
using System;
using System.Linq;
using Obrotro.Monitor.Common.Extensions;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Repository.PollDefinitions
{
    public class ApplicationPoll : PollableType
    {
        public override Type ModelType => typeof(Application);

        public override string BrokerObjectType => "Application";
        public override string BrokerKeyName => "UUID";

        [BrokerPoll]
        public Guid UUID { get; set; }

        [BrokerPoll]
        public string ApplicationName { get; set; }

        [BrokerPoll]
        public string PublishedName { get; set; }

        [BrokerPoll]
        public string CommandLineExecutable { get; set; }

        [BrokerPoll]
        public string ApplicationType { get; set; }

        [BrokerPoll]
        public bool Enabled { get; set; }

        [BrokerPoll]
        public string AdminFolderName { get; set; }

        [BrokerPoll]
        public Guid[] AssociatedDesktopGroupUUIDs { get; set; }

        [BrokerPoll]
        public string BrowserName { get; set; }

        public override EntityBase ConvertPollToModel()
        {
            // Environment.ExpandEnvironmentVariables throws ArgumentNullException on null, so
            // CommandLineExecutable must be set; variables are replaced from the environment of
            // the process running this code.
            var model = new Application
            {
                Id = UUID,
                Name = ApplicationName,
                ApplicationType = ApplicationType.ConvertEnum(Model.Enums.ApplicationType.Other),
                Enabled = Enabled,
                AdminFolder = AdminFolderName,
                PublishedName = PublishedName,
                Path = Environment.ExpandEnvironmentVariables(CommandLineExecutable),
                BrowserName = BrowserName,
            };

            // Guid.Empty ids are dropped, so an array of [Empty, g] yields one group holding g;
            // the array itself must not be null.
            var desktopGroups =
                AssociatedDesktopGroupUUIDs
                    .Where(dgId => dgId != Guid.Empty)
                    .Select(dgId => new DesktopGroup { Id = dgId })
                    .ToList();
            model.DesktopGroups = desktopGroups;

            return model;
        }
    }
}
