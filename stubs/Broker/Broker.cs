// Stand-in for the Broker service's admin query interface (IBrokerAdminQuery), a controller service that these
// machines lack. It serves the operations the project calls over WSHttp without security, at the addresses given
// to it: objects of its data file by type ("Get" + element name), filtered by the Broker's filter text (terms
// "Name -eq|-ne|-gt|-lt value" joined by -and/-or, left to right), sorted, paged, with each asked property (null
// where the object has none; attributes typed as int, bool, Guid or UTC time when they read as one, else text; a
// property given as child elements is a list); the delivery groups and catalogs that the given user SIDs see (an
// object with no VisibleTo is seen by all, and a query with no user SIDs, the service's own, sees all); and machine
// commands, which reach only the machines of its data file and come back as they were sent.
namespace Obrotro.Stubs.Broker
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.ServiceModel;
    using System.Text.RegularExpressions;
    using System.Transactions;
    using System.Xml.Linq;

    using Obrotro.InterService.BrokerApi;

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public sealed class Broker : IBrokerAdminQuery, IDisposable
    {
        private static readonly Regex Term = new Regex(@"^\s*(\w+)\s+-(eq|ne|gt|lt)\s+(?:'([^']*)'|(\S+))\s*$", RegexOptions.IgnoreCase);
        private readonly XElement data;
        private readonly List<ServiceHost> hosts = new List<ServiceHost>();

        public Broker(string dataFile)
        {
            this.data = XElement.Load(dataFile);
        }

        public Broker Listen(params string[] addresses)
        {
            foreach (string address in addresses)
            {
                var host = new ServiceHost(this);
                host.AddServiceEndpoint(typeof(IBrokerAdminQuery), new WSHttpBinding(SecurityMode.None), address);
                // Mono opens a WSHttp listener inside a transaction scope that it never ends: the thread's ambient
                // transaction is put back.
                Transaction ambient = Transaction.Current;
                host.Open();
                Transaction.Current = ambient;
                this.hosts.Add(host);
            }

            return this;
        }

        public BrokerObjects GetVisibleObjects(string operationName, Dictionary<string, object> arguments, string[] propertyList, int skip, int maximumResultCount, bool returnTotalAvailableResultCount, string[] userSid)
        {
            var objects = this.Objects(operationName).Where(o => Visible(o, userSid)).ToList();
            if (arguments != null && arguments.TryGetValue("Filter", out var filter))
            {
                objects = objects.Where(o => Matches(o, (string)filter)).ToList();
            }

            if (arguments != null && arguments.TryGetValue("SortBy", out var sortBy))
            {
                string key = ((string)sortBy).Split(',')[0];
                objects = objects.OrderBy(o => Number(Value(o, key)) ?? 0).ThenBy(o => Value(o, key)).ToList();
            }

            return new BrokerObjects
            {
                Objects = objects.Skip(skip).Take(maximumResultCount)
                    .Select(o => (propertyList ?? o.Attributes().Select(a => a.Name.LocalName).Where(n => n != "VisibleTo").ToArray())
                                  .Distinct().ToDictionary(name => name, name => Property(o, name)))
                    .ToArray(),
                TotalAvailableResultCount = returnTotalAvailableResultCount ? objects.Count : 0,
            };
        }

        public VisibleObjects GetVisibleObjectIds(string[] userSid)
        {
            return new VisibleObjects
            {
                DesktopGroups = this.data.Elements("DesktopGroup").Where(o => Visible(o, userSid)).Select(o => (Guid)o.Attribute("UUID")).ToArray(),
                Catalogs = this.data.Elements("Catalog").Where(o => Visible(o, userSid)).Select(o => (Guid)o.Attribute("UUID")).ToArray(),
            };
        }

        public SynchronousMachineCommandResponse SynchronousMachineCommand(string machineSid, string category, string commandName, byte[] commandData)
        {
            bool known = this.data.Elements("Machine").Any(m => (string)m.Attribute("SID") == machineSid || (string)m.Attribute("MachineName") == machineSid);
            return new SynchronousMachineCommandResponse
            {
                Category = category,
                CommandName = commandName,
                CommandResponseData = known ? commandData : null,
                Status = known ? "Success" : "Failure",
                ErrorMessage = known ? null : "Unknown machine " + machineSid,
            };
        }

        public BrokerObjects GetObjects(string operationName, Dictionary<string, object> arguments, string[] propertyList, int skip, int maximumResultCount, bool returnTotalAvailableResultCount) => throw NotServed();

        public string GetHdxPolicy(CultureInfo cultureInfo) => throw NotServed();

        public BrokerObjects GetCatalogScopes(int catalogUid) => throw NotServed();

        public void ReserveMachine(string machineSid) => throw NotServed();

        public void UnreserveMachine(string machineSid) => throw NotServed();

        public long EnqueuePowerAction(string machineSid, PowerAction action) => throw NotServed();

        public void UpdateCatalogAnalysisState(int catalogUid, BriveTorAnalysisState analysisState, string analysisIdentifier) => throw NotServed();

        public void UpdateDesktopGroupAnalysisState(int desktopGroupUid, BriveTorAnalysisState analysisState, string analysisIdentifier, DesktopGroupCompatibility compatibility) => throw NotServed();

        public void MoveResourcesToNewZone(Guid oldZone, Guid newZone) => throw NotServed();

        public bool IsZoneEmpty(Guid zone) => throw NotServed();

        public void SetMachineImageInformation(MachineImageInformation machineImageInformation) => throw NotServed();

        public void Dispose()
        {
            foreach (ServiceHost host in this.hosts)
            {
                host.Abort();
            }
        }

        private static FaultException NotServed() => new FaultException("Not served by the Broker stand-in");

        private IEnumerable<XElement> Objects(string operationName)
        {
            string type = operationName.StartsWith("Get", StringComparison.Ordinal) ? operationName.Substring(3) : operationName;
            return this.data.Elements(type);
        }

        private static bool Visible(XElement o, string[] userSid)
        {
            string visibleTo = (string)o.Attribute("VisibleTo");
            return visibleTo == null || userSid == null || visibleTo.Split(',').Intersect(userSid, StringComparer.OrdinalIgnoreCase).Any();
        }

        private static string Value(XElement o, string name) => (string)o.Attribute(name);

        /// <summary>A property of the object: its attribute, or the list of its child elements of that name, or null.</summary>
        private static object Property(XElement o, string name)
        {
            string[] items = o.Elements(name).Select(e => e.Value).ToArray();
            if (items.Length == 0)
            {
                return Value(o, name) is string text ? Typed(text) : null;
            }

            return items.All(i => Typed(i) is Guid) ? (object)items.Select(Guid.Parse).ToArray() : items;
        }

        /// <summary>A value as the Broker types it: whole numbers as int, true/false as bool, GUIDs, UTC times, the rest as text.</summary>
        private static object Typed(string text)
        {
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
            {
                return n;
            }

            if (bool.TryParse(text, out bool b))
            {
                return b;
            }

            if (Guid.TryParseExact(text, "D", out Guid g))
            {
                return g;
            }

            return DateTime.TryParseExact(text, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime t) ? t : (object)text;
        }

        private static double? Number(string text) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? n : (double?)null;

        /// <summary>The terms of the filter, joined by -and and -or, evaluated from left to right.</summary>
        private static bool Matches(XElement o, string filter)
        {
            var parts = Regex.Split(filter.Replace("{", string.Empty).Replace("}", string.Empty), @"\s+(-and|-or)\s+", RegexOptions.IgnoreCase);
            bool result = Evaluate(o, parts[0]);
            for (int i = 1; i + 1 < parts.Length; i += 2)
            {
                bool next = Evaluate(o, parts[i + 1]);
                result = parts[i].Equals("-and", StringComparison.OrdinalIgnoreCase) ? result && next : result || next;
            }

            return result;
        }

        private static bool Evaluate(XElement o, string term)
        {
            var match = Term.Match(term);
            if (!match.Success)
            {
                throw new FaultException("Cannot read the filter term " + term);
            }

            string actual = Value(o, match.Groups[1].Value);
            string expected = match.Groups[3].Success ? match.Groups[3].Value : match.Groups[4].Value;
            int order = Number(actual) is double a && Number(expected) is double e ? a.CompareTo(e) : string.Compare(actual, expected, StringComparison.OrdinalIgnoreCase);
            switch (match.Groups[2].Value.ToLowerInvariant())
            {
                case "eq": return actual != null && order == 0;
                case "ne": return actual == null || order != 0;
                case "gt": return actual != null && order > 0;
                default: return actual != null && order < 0;
            }
        }

        /// <summary>Broker.exe data-file address...: serves until Enter is pressed.</summary>
        public static void Main(string[] args)
        {
            using (new Broker(args[0]).Listen(args.Skip(1).ToArray()))
            {
                Console.WriteLine("Broker stand-in at {0}; Enter stops it", string.Join(" ", args.Skip(1)));
                Console.ReadLine();
            }
        }
    }
}
