namespace Obrotro.Fma.Sdk.ServiceCommon.VirtualSite
{
    using System;
    using System.Globalization;

    /// <summary>
    /// The base exception class for the virtual sites.
    /// </summary>
    [Serializable]
    public abstract class VirtualSiteException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualSiteException"/> class.
        /// </summary>
        /// <param name="msg">The message that describes the situation in which the exception is raised.</param>
        /// <param name="args">The data required to construct the exception.</param>
        protected VirtualSiteException(string msg, params object[] args) : base(string.Format(CultureInfo.CurrentCulture, msg, args))
        {
        }
    }

    /// <summary>
    /// Represents the error that occurs when sending a telemetry event while the virtual site id is not registered.
    /// </summary>
    [Serializable]
    public class InvalidVirtualSiteIdException : VirtualSiteException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidVirtualSiteIdException"/> class.
        /// </summary>
        /// <param name="msg">The message that describes the situation in which the exception is raised.</param>
        /// <param name="args">The data required to construct the exception.</param>
        public InvalidVirtualSiteIdException(string msg, params object[] args) : base(msg, args)
        {
        }
    }

    /// <summary>
    /// Represents the error that occurs when a virtual site is registered more than once.
    /// </summary>
    [Serializable]
    public class VirtualSiteAlreadyRegisteredException : VirtualSiteException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualSiteAlreadyRegisteredException"/> class.
        /// </summary>
        /// <param name="msg">The message that describes the situation in which the exception is raised.</param>
        /// <param name="args">The data required to construct the exception.</param>
        public VirtualSiteAlreadyRegisteredException(string msg, params object[] args) : base(msg, args)
        {
        }
    }

    /// <summary>
    /// Represents the error that occurs when virtual site context is already set and cannot be set again.
    /// </summary>
    [Serializable]
    public class VirtualSiteContextAlreadySetException : VirtualSiteException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualSiteContextAlreadySetException"/> class.
        /// </summary>
        /// <param name="msg">The message that describes the situation in which the exception is raised.</param>
        /// <param name="args">The data required to construct the exception.</param>
        public VirtualSiteContextAlreadySetException(string msg, params object[] args) : base(msg, args)
        {
        }
    }

    /// <summary>
    /// Represents the error that occurs when detecting context change in the call.
    /// </summary>
    [Serializable]
    public class VirtualSiteContextChangedException : VirtualSiteException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualSiteContextChangedException"/> class.
        /// </summary>
        /// <param name="msg">The message that describes the situation in which the exception is raised.</param>
        /// <param name="args">The data required to construct the exception.</param>
        public VirtualSiteContextChangedException(string msg, params object[] args) : base(msg, args)
        {
        }
    }

    /// <summary>
    /// Represents the error that occurs when detecting context already been disposed.
    /// </summary>
    [Serializable]
    public class VirtualSiteContextDisposedException : VirtualSiteException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualSiteContextDisposedException"/> class.
        /// </summary>
        /// <param name="msg">The message that describes the situation in which the exception is raised.</param>
        /// <param name="args">The data required to construct the exception.</param>
        public VirtualSiteContextDisposedException(string msg, params object[] args) : base(msg, args)
        {
        }
    }

    /// <summary>
    /// Represents the error that occurs when virtual site context does not set.
    /// </summary>
    [Serializable]
    public class VirtualSiteContextNotSetException : VirtualSiteException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualSiteContextNotSetException"/> class.
        /// </summary>
        /// <param name="msg">The message that describes the situation in which the exception is raised.</param>
        /// <param name="args">The data required to construct the exception.</param>
        public VirtualSiteContextNotSetException(string msg, params object[] args) : base(msg, args)
        {
        }
    }

    /// <summary>
    /// Represents the error that occurs when a virtual site is not registered.
    /// </summary>
    [Serializable]
    public class VirtualSiteNotRegisteredException : VirtualSiteException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualSiteNotRegisteredException"/> class.
        /// </summary>
        /// <param name="msg">The message that describes the situation in which the exception is raised.</param>
        /// <param name="args">The data required to construct the exception.</param>
        public VirtualSiteNotRegisteredException(string msg, params object[] args) : base(msg, args)
        {
        }
    }
}
