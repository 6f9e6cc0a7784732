namespace Obrotro.MetaInstaller
{
    using System.Text;

    /// <summary>
    /// Storage class for MSI install parameters.
    /// </summary>
    /// <remarks>
    /// See http://msdn.microsoft.com/library/en-us/msi/setup/public_properties.asp for the common list of MSI
    /// properties.
    /// </remarks>
    public class MsiParameters
    {
        /// <summary>
        /// Builder for the complete parameter string, used as workspace.
        /// </summary>
        private StringBuilder parameters;

        /// <summary>
        /// Gets a value indicating parameters separator
        /// </summary>
        public static char Separator
        {
            get
            {
                return ' ';
            }
        }

        /// <summary>
        /// Gets the separator between parameter-name and value, used in MsiGetProductProperty.
        /// </summary>
        public static char Equal
        {
            get
            {
                return '=';
            }
        }

        /// <summary>
        /// Gets the separator between transform-list entries, used in MsiGetProductProperty.
        /// </summary>
        public static char TransformSeparator
        {
            get
            {
                return ';';
            }
        }

        /// <summary>
        /// Initializes a new instance of the MsiParameters class.
        /// </summary>
        public MsiParameters()
        {
            this.parameters = new StringBuilder();
        }

        /// <summary>
        /// Initializes a new instance of the MsiParameters class.
        /// </summary>
        /// <param name="initialParameters">String of seed parameters.</param>
        public MsiParameters(string initialParameters)
          : this()
        {
            if (initialParameters != null)
            {
                // The seed is kept verbatim, and null gives an empty builder.
                this.parameters.Append(initialParameters);
            }
        }

        /// <summary>
        /// Append a new parameter to the MSI argument string.
        /// </summary>
        /// <param name="parameter">Parameter string, as documented by MSI.</param>
        /// <param name="value">Value to apply to the parameter, will be quoted.</param>
        public void Append(string parameter, string value)
        {
            // The separator goes only between entries, so the string never starts with a space.
            if (this.parameters.Length != 0)
            {
                this.parameters.Append(Separator);
            }

            this.parameters.Append(parameter);
            this.parameters.Append(Equal);
            // Quoting keeps spaces inside a value: Append("A", "1") then Append("B", "x y") gives
            // A="1" B="x y". A null value gives B="".
            this.parameters.Append('"');
            this.parameters.Append(value);
            this.parameters.Append('"');
        }

        /// <summary>
        /// Prepend a new parameter to the MSI argument string.
        /// </summary>
        /// <param name="parameter">Parameter string, as documented by MSI.</param>
        /// <param name="value">Value to apply to the parameter, will be quoted.</param>
        public void Prepend(string parameter, string value)
        {
            if (this.parameters.Length != 0)
            {
                this.parameters.Insert(0, Separator);
            }

            // Inserted back to front at index 0, so the result reads name="value" before the
            // existing text: Prepend("P", "v") on A="1" gives P="v" A="1".
            this.parameters.Insert(0, '"');
            this.parameters.Insert(0, value);
            this.parameters.Insert(0, '"');
            this.parameters.Insert(0, Equal);
            this.parameters.Insert(0, parameter);
        }

        /// <summary>
        /// Returns the parameters as a properly formed string.
        /// </summary>
        /// <returns>Parameter string, in appropriate ordering.</returns>
        public override string ToString()
        {
            return this.parameters.ToString();
        }
    }
}
