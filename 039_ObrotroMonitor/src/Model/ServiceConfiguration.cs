/*
 * Maps to the ServiceConfiguration table and stores a name/value setting pair. The name is kept as
 * a ServiceConfigurationType member, while the value remains free text.
 */
using System;

namespace Obrotro.Monitor.Model
{
    [TableInfo(Name = "ServiceConfiguration")]
    public class ServiceConfiguration
    {
        #region Instantiation

        public ServiceConfiguration()
        {
        }

        #endregion Instantiation

        #region Instance Variables

        private ServiceConfigurationType name { get; set; }

        #endregion Instance Variables

        #region Public Properties

        public string Name
        {
            get
            {
                return name.ToString();
            }
            set
            {
                // Parsing ignores case, so any casing of a member name is accepted, and the getter
                // returns the member's declared spelling. Numeric strings also parse. An unknown
                // name throws ArgumentException, and null throws ArgumentNullException.
                name = (ServiceConfigurationType)Enum.Parse(typeof(ServiceConfigurationType), value, true);
            }
        }

        public string Value { get; set; }

        #endregion Public Properties
    }
}
