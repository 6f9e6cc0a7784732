namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Used to determine logging output.
    /// </summary>
    public class LogSourceModule
    {
        /// <summary>
        /// Gets the name of the module.
        /// </summary>
        /// <value>The name of the module.</value>
        public string ModuleName { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="LogSourceModule"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public LogSourceModule(string name)
        {
            // Sinks prepend this name and a colon to every message, so it may be empty but a null
            // module throws in PrependModule.
            this.ModuleName = name;
        }
    }
}
