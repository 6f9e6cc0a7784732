namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
    /// <summary>
    /// Endpoint descriptor.
    /// </summary>
    public class EndpointDefinition
    {
        /// <summary>
        /// Gets or sets the endpoint address.
        /// </summary>
        /// <value>The endpoint address.</value>
        /// <details/>
        public string EndpointAddress { get; set; }

        /// <summary>
        /// Gets or sets the endpoint contract.
        /// </summary>
        /// <value>The endpoint contract.</value>
        /// <details/>
        public string EndpointContract { get; set; }

        /// <summary>
        /// Gets or sets the binding.
        /// </summary>
        /// <value>The binding.</value>
        /// <details/>
        public string Binding { get; set; }

        /// <summary>
        /// Gets or sets the binding configuration.
        /// </summary>
        /// <value>The binding configuration.</value>
        /// <details/>
        public string BindingConfiguration { get; set; }

        /// <summary>
        /// Gets or sets the type of the interface.
        /// </summary>
        /// <value>The type of the interface.</value>
        /// <details/>
        public string InterfaceType { get; set; }
    }
}
