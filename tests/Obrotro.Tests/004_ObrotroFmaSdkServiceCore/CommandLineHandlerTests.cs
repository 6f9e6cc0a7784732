/*
 * Checks that uninstall removes the URL reservation of every non-WCF endpoint, calling the
 * handler's non-public RemoveUrls through reflection. The nested Handler supplies two endpoints on
 * different ports and paths, and it records each batch of reserved URLs it is handed instead of
 * removing them.
 */
namespace Obrotro.Tests.Part004
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using Obrotro.Fma.Sdk.ServiceCore;
    using Obrotro.Fma.Sdk.Utilities.Config;
    using Xunit;

    public class CommandLineHandlerTests
    {
        private sealed class Handler : CommandLineHandler<ServiceCore>
        {
            public readonly List<List<string>> Removed = new List<List<string>>();

            public Handler() : base(typeof(Handler).Assembly)
            {
            }

            protected override IDictionary<string, Uri> NonWcfEndpointsToReserve() => new Dictionary<string, Uri>
            {
                ["Admin"] = new Uri("http://localhost:8741/Obrotro/Admin"),
                ["Data"] = new Uri("http://localhost:8742/Obrotro/Data"),
            };

            /// <summary>
            /// Each call adds one list, so the test flattens all batches before comparing.
            /// </summary>
            protected override void RemoveUrlReservation(IEnumerable<ComponentUrl> reservedUrls) =>
                Removed.Add(reservedUrls.Select(x => x.Url).ToList());
        }

        /// <summary>Uninstall removes the reservation of every endpoint, also of those that share no path.</summary>
        [Fact]
        public void UninstallRemovesTheReservationsOfUnrelatedEndpoints()
        {
            var handler = new Handler();
            typeof(CommandLineHandler<ServiceCore>).GetMethod("RemoveUrls", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(handler, null);

            Assert.Equal(new[] { "http://+:8741/Obrotro/Admin/", "http://+:8742/Obrotro/Data/" }, handler.Removed.SelectMany(x => x).OrderBy(x => x));
        }
    }
}
