using System.Collections.Generic;
using System.Linq;

namespace Obrotro.Fma.Sdk.Utilities.Config
{
    /// <summary>
    /// The part of HttpApi (compiled from part 081's HttpApi.cs) that the FMA callers use besides
    /// ReserveUrl and RemoveUrlReservation: the reservations with their SDDL, and removal of a list.
    /// </summary>
    public partial class HttpApi
    {
        /// <summary>Every URL reservation of the machine: URL prefix to its SDDL.</summary>
        public IDictionary<string, string> GetUrlReservations
        {
            get
            {
                Initialize();
                var reservations = new Dictionary<string, string>();
                uint token = 0;
                while (GetNextUrl(token++, reservations) != null)
                {
                }
                return reservations;
            }
        }

        /// <summary>
        /// Removes the reservations of the given URLs (plain and SSL form), longest URL first, since a
        /// reservation cannot go while a longer one beneath it is still there.
        /// </summary>
        public void RemoveUrlReservations(IEnumerable<ComponentUrl> urls)
        {
            var reserved = GetUrlReservations;
            foreach (var url in urls.SelectMany(u => new[] { u.SslUrl, u.Url })
                                    .Where(u => u != null && reserved.ContainsKey(u))
                                    .Distinct()
                                    .OrderByDescending(u => u.Length))
            {
                RemoveUrlReservation(url, reserved[url]);
            }
        }
    }
}
