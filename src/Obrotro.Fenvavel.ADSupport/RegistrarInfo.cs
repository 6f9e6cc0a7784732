/*
 * A plain settable holder for the three strings that describe the endpoint: address, binding and
 * contract.
 */
namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>A controller's registrar endpoint.</summary>
    public class RegistrarInfo
    {
        public string Address { get; set; }

        public string Binding { get; set; }

        public string Contract { get; set; }
    }
}
