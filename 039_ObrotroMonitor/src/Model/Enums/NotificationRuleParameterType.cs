using System;
using System.ComponentModel;

namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// An enumeration that describes the values types that are applicable to a parameter.
    /// </summary>
    [Description("thumbprint=ps20RU/LLGKGPk8ehFJVdY8qyA9BiqMVGHYe2uF7igE=")]
    public enum NotificationRuleParameterType
    {
        /// <summary>
        /// An unknown parameter data type.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// A signed 32-bit integer value.
        /// </summary>
        Int32 = 1,

        /// <summary>
        /// An unsigned 32-bit integer value.
        /// </summary>
        UInt32 = 2,

        /// <summary>
        /// A signed 64-bit integer value.
        /// </summary>
        Int64 = 3,

        /// <summary>
        /// An unsigned 64-bit integer value.
        /// </summary>
        UInt64 = 4,

        /// <summary>
        /// A floating point value.
        /// </summary>
        Float = 5,

        /// <summary>
        /// A double floating point value.
        /// </summary>
        Double = 6,

        /// <summary>
        /// A string of arbitrary length.
        /// </summary>
        String = 7,

        /// <summary>
        /// A 16-byte arbitrary value.
        /// </summary>
        Uuid = 8,

        /// <summary>
        /// A date value.
        /// </summary>
        Date = 9,

        /// <summary>
        /// A time interval value.
        /// </summary>
        TimeSpan = 10,

        /// <summary>
        /// An enumeration value.
        /// </summary>
        Enum = 11
    }
}
