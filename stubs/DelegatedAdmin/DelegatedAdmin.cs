// Stand-in for the Delegated Admin service, a controller service that these machines lack. It serves the four
// versions of its inter-service contract (IDelegatedAdminApiV1..V4, the calls that 065's clients make) over WSHttp
// without security, at <address>/V1 .. <address>/V4, answering from its data file: the scopes, the permissions (the
// operations of a service type that each grants), the roles (sets of permissions) and the administrators, found by
// SID or by the bearer token that signs them in, with their rights (a role over a scope, or over "All"). Each answer
// is computed from those rights: a caller that matches no administrator holds none, so it is refused.
namespace Obrotro.Stubs.DelegatedAdmin
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using System.Transactions;
    using System.Xml.Linq;

    using Obrotro.InterService.DelegatedAdminApi.V1;
    using Obrotro.InterService.DelegatedAdminApi.V2;
    using Obrotro.InterService.DelegatedAdminApi.V3;
    using Obrotro.InterService.DelegatedAdminApi.V4;

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public sealed class DelegatedAdmin : IDelegatedAdminApiV1, IDelegatedAdminApiV2, IDelegatedAdminApiV3, IDelegatedAdminApiV4, IDisposable
    {
        private const string AllScope = "All";
        private readonly XElement data;
        private readonly List<ServiceHost> hosts = new List<ServiceHost>();

        /// <summary>Reads the data file (see delegated-admin.xml beside this file).</summary>
        public DelegatedAdmin(string dataFile)
        {
            this.data = XElement.Load(dataFile);
        }

        /// <summary>Serves each version of the contract at the address followed by /V1 .. /V4.</summary>
        public DelegatedAdmin Listen(params string[] addresses)
        {
            foreach (string address in addresses)
            {
                var host = new ServiceHost(this);
                var contracts = new[] { typeof(IDelegatedAdminApiV1), typeof(IDelegatedAdminApiV2), typeof(IDelegatedAdminApiV3), typeof(IDelegatedAdminApiV4) };
                for (int version = 1; version <= contracts.Length; version++)
                {
                    host.AddServiceEndpoint(contracts[version - 1], new WSHttpBinding(SecurityMode.None), address + "/V" + version);
                }

                // Mono opens a WSHttp listener inside a transaction scope that it never ends: the thread's ambient
                // transaction is put back.
                Transaction ambient = Transaction.Current;
                host.Open();
                Transaction.Current = ambient;
                this.hosts.Add(host);
            }

            return this;
        }

        public bool DummyOperation() => true;

        public bool CheckGlobalAccess(out bool accessGranted, string[] sids, string serviceType, string operation)
        {
            accessGranted = this.Granting(this.BySids(sids), serviceType, operation).Any();
            return true;
        }

        public bool CheckGlobalAccessUsingBearerToken(out bool accessGranted, string bearerToken, string serviceType, string operation)
        {
            accessGranted = this.Granting(this.ByToken(bearerToken), serviceType, operation).Any();
            return true;
        }

        public bool CheckScopeAccess(out bool unrestrictedAccessGranted, out Guid[] scopes, string[] sids, string serviceType, string operation)
        {
            scopes = this.AllowedScopes(this.BySids(sids), serviceType, operation);
            unrestrictedAccessGranted = scopes == null;
            return true;
        }

        public bool CheckScopeAccessUsingBearerToken(out bool unrestrictedAccessGranted, out Guid[] scopes, string bearerToken, string serviceType, string operation)
        {
            scopes = this.AllowedScopes(this.ByToken(bearerToken), serviceType, operation);
            unrestrictedAccessGranted = scopes == null;
            return true;
        }

        public bool CheckScopeAccessMultiple(out Guid[][] scopes, string[] sids, string serviceType, string[] operations)
        {
            var admins = this.BySids(sids);
            scopes = operations.Select(o => this.AllowedScopes(admins, serviceType, o)).ToArray();
            return true;
        }

        public bool CheckScopeAccessMultipleUsingBearerToken(out Guid[][] scopes, string bearerToken, string serviceType, string[] operations)
        {
            var admins = this.ByToken(bearerToken);
            scopes = operations.Select(o => this.AllowedScopes(admins, serviceType, o)).ToArray();
            return true;
        }

        public bool CheckScopeAccessWithExcluded(out bool unrestrictedAccessGranted, out OperationScopesModel operationScopes, string[] sids, string serviceType, string operation)
        {
            operationScopes = this.Model(this.BySids(sids), serviceType, operation);
            unrestrictedAccessGranted = operationScopes.AllowedScopes == null;
            return true;
        }

        public bool CheckScopeAccessUsingBearerTokenWithExcluded(out bool unrestrictedAccessGranted, out OperationScopesModel operationScopes, string bearerToken, string serviceType, string operation)
        {
            operationScopes = this.Model(this.ByToken(bearerToken), serviceType, operation);
            unrestrictedAccessGranted = operationScopes.AllowedScopes == null;
            return true;
        }

        public bool CheckScopeAccessMultipleWithExcluded(out OperationScopesModel[] operationScopes, string[] sids, string serviceType, string[] operations)
        {
            var admins = this.BySids(sids);
            operationScopes = operations.Select(o => this.Model(admins, serviceType, o)).ToArray();
            return true;
        }

        public bool CheckScopeAccessMultipleUsingBearerTokenWithExcluded(out OperationScopesModel[] operationScopes, string bearerToken, string serviceType, string[] operations)
        {
            var admins = this.ByToken(bearerToken);
            operationScopes = operations.Select(o => this.Model(admins, serviceType, o)).ToArray();
            return true;
        }

        public int GetUserAdminType(string[] sids) => this.AdminType(this.BySids(sids));

        public int GetUserAdminTypeWithBearerToken(string bearerToken) => this.AdminType(this.ByToken(bearerToken));

        /// <summary>The administrator named, or whose SID is given: its name and SID.</summary>
        public Dictionary<string, string> GetCloudAdminDetailsAsDictionary(string id)
        {
            return this.data.Elements("Administrator")
                .Where(a => Same((string)a.Attribute("sid"), id) || Same((string)a.Attribute("name"), id))
                .Take(1)
                .SelectMany(a => new[] { "name", "sid" }.Select(n => new KeyValuePair<string, string>(char.ToUpperInvariant(n[0]) + n.Substring(1), (string)a.Attribute(n))))
                .ToDictionary(p => p.Key, p => p.Value);
        }

        bool IDelegatedAdminApiV1.LookupScope(out InterService.DelegatedAdminApi.V1.ScopeReference[] scopes, string[] names)
        {
            scopes = this.Lookup(names, s => new InterService.DelegatedAdminApi.V1.ScopeReference { ScopeId = s.Item1, ScopeName = s.Item2 });
            return true;
        }

        bool IDelegatedAdminApiV2.LookupScope(out InterService.DelegatedAdminApi.V2.ScopeReference[] scopes, string[] names)
        {
            scopes = this.Lookup(names, s => new InterService.DelegatedAdminApi.V2.ScopeReference { ScopeId = s.Item1, ScopeName = s.Item2 });
            return true;
        }

        bool IDelegatedAdminApiV3.LookupScope(out InterService.DelegatedAdminApi.V3.ScopeReference[] scopes, string[] names)
        {
            scopes = this.Lookup(names, s => new InterService.DelegatedAdminApi.V3.ScopeReference { ScopeId = s.Item1, ScopeName = s.Item2 });
            return true;
        }

        bool IDelegatedAdminApiV4.LookupScope(out InterService.DelegatedAdminApi.V4.ScopeReference[] scopes, string[] names)
        {
            scopes = this.Lookup(names, s => new InterService.DelegatedAdminApi.V4.ScopeReference { ScopeId = s.Item1, ScopeName = s.Item2 });
            return true;
        }

        bool IDelegatedAdminApiV1.RetrieveScopes(out InterService.DelegatedAdminApi.V1.ScopeReference[] scopes)
        {
            scopes = this.Scopes().Select(s => new InterService.DelegatedAdminApi.V1.ScopeReference { ScopeId = s.Item1, ScopeName = s.Item2 }).ToArray();
            return true;
        }

        bool IDelegatedAdminApiV2.RetrieveScopes(out InterService.DelegatedAdminApi.V2.ScopeReference[] scopes)
        {
            scopes = this.Scopes().Select(s => new InterService.DelegatedAdminApi.V2.ScopeReference { ScopeId = s.Item1, ScopeName = s.Item2 }).ToArray();
            return true;
        }

        bool IDelegatedAdminApiV3.RetrieveScopes(out InterService.DelegatedAdminApi.V3.ScopeReference[] scopes)
        {
            scopes = this.Scopes().Select(s => new InterService.DelegatedAdminApi.V3.ScopeReference { ScopeId = s.Item1, ScopeName = s.Item2 }).ToArray();
            return true;
        }

        bool IDelegatedAdminApiV4.RetrieveScopes(out InterService.DelegatedAdminApi.V4.ScopeReference[] scopes)
        {
            scopes = this.Scopes().Select(s => new InterService.DelegatedAdminApi.V4.ScopeReference { ScopeId = s.Item1, ScopeName = s.Item2 }).ToArray();
            return true;
        }

        public void Dispose()
        {
            foreach (ServiceHost host in this.hosts)
            {
                host.Abort();
            }
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private IEnumerable<XElement> BySids(string[] sids) =>
            this.data.Elements("Administrator").Where(a => (sids ?? new string[0]).Any(s => Same(s, (string)a.Attribute("sid")))).ToList();

        private IEnumerable<XElement> ByToken(string bearerToken) =>
            this.data.Elements("Administrator").Where(a => bearerToken != null && (string)a.Attribute("bearerToken") == bearerToken).ToList();

        private XElement Role(XElement right) => this.data.Elements("Role").FirstOrDefault(r => Same((string)r.Attribute("name"), (string)right.Attribute("role")));

        /// <summary>The rights of the administrators whose role holds a permission that grants the operation.</summary>
        private IEnumerable<XElement> Granting(IEnumerable<XElement> admins, string serviceType, string operation)
        {
            return admins.Elements("Right").Where(right =>
                (this.Role(right)?.Elements("Permission") ?? Enumerable.Empty<XElement>())
                    .SelectMany(p => this.data.Elements("Permission").Where(d => (string)d.Attribute("id") == (string)p.Attribute("id")))
                    .Elements("Operation")
                    .Any(o => Same((string)o.Attribute("service"), serviceType) && Same((string)o.Attribute("name"), operation)));
        }

        /// <summary>Null where a granting right covers "All" (every scope), else the scopes of the granting rights.</summary>
        private Guid[] AllowedScopes(IEnumerable<XElement> admins, string serviceType, string operation)
        {
            var granting = this.Granting(admins, serviceType, operation).Select(r => (string)r.Attribute("scope")).ToList();
            if (granting.Any(s => Same(s, AllScope)))
            {
                return null;
            }

            return this.Scopes().Where(s => granting.Any(g => Same(g, s.Item2))).Select(s => s.Item1).ToArray();
        }

        /// <summary>The allowed scopes, and as rejected the other scopes of the file.</summary>
        private OperationScopesModel Model(IEnumerable<XElement> admins, string serviceType, string operation)
        {
            Guid[] allowed = this.AllowedScopes(admins, serviceType, operation);
            return new OperationScopesModel
            {
                Operation = operation,
                AllowedScopes = allowed,
                RejectedScopes = allowed == null ? null : this.Scopes().Select(s => s.Item1).Except(allowed).ToArray(),
            };
        }

        /// <summary>0: no administrator; 1: a built-in role over "All"; 2: custom rights only.</summary>
        private int AdminType(IEnumerable<XElement> admins)
        {
            var rights = admins.Elements("Right").ToList();
            if (!rights.Any())
            {
                return 0;
            }

            return rights.Any(r => Same((string)r.Attribute("scope"), AllScope) && ((bool?)this.Role(r)?.Attribute("builtIn") ?? false)) ? 1 : 2;
        }

        private IEnumerable<Tuple<Guid, string>> Scopes() =>
            this.data.Elements("Scope").Select(s => Tuple.Create((Guid)s.Attribute("id"), (string)s.Attribute("name")));

        /// <summary>One entry per name, null where the file has no such scope.</summary>
        private T[] Lookup<T>(string[] names, Func<Tuple<Guid, string>, T> create) where T : class =>
            names.Select(n => this.Scopes().Where(s => Same(s.Item2, n)).Select(create).FirstOrDefault()).ToArray();

        /// <summary>DelegatedAdmin.exe data-file address...: serves until Enter is pressed.</summary>
        public static void Main(string[] args)
        {
            using (new DelegatedAdmin(args[0]).Listen(args.Skip(1).ToArray()))
            {
                Console.WriteLine("Delegated Admin stand-in at {0} (/V1 .. /V4); Enter stops it", string.Join(" ", args.Skip(1)));
                Console.ReadLine();
            }
        }
    }
}
