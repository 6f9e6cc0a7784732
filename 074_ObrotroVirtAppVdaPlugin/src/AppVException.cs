/*
 * Defines five serializable exception types, each a plain subclass of Exception with the usual
 * parameterless, message, message-plus-inner and serialization constructors, so a caller can catch
 * one failing step by its type. Several VirtAppClientConfig steps log a failure and then wrap it
 * in one of these, keeping the original as the inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.VirtApp.Vda.Plugin
{
    [Serializable()]
    public class ConfigureSCSMException : Exception
    {
        public ConfigureSCSMException() : base() { }
        public ConfigureSCSMException(string message) : base(message) { }
        public ConfigureSCSMException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// The protected constructor lets a formatter that honors [Serializable] rebuild the
        /// exception; all state lives in the base Exception, so nothing extra is read.
        /// </summary>
        protected ConfigureSCSMException(
        SerializationInfo info,
        StreamingContext context)
            : base(info, context) { }
    }

    /// <summary>
    /// Thrown by both AddPublishingServer overloads in VirtAppClientConfig when a single server
    /// cannot be added.
    /// </summary>
    [Serializable()]
    public class AddPublishingServerException : Exception
    {
        public AddPublishingServerException() : base() { }
        public AddPublishingServerException(string message) : base(message) { }
        public AddPublishingServerException(string message, Exception inner) : base(message, inner) { }
        protected AddPublishingServerException(
        SerializationInfo info,
        StreamingContext context)
            : base(info, context) { }
    }

    /// <summary>
    /// Thrown by AddClientPackage when the service answers with an Error code; AddClientPackages
    /// logs it and moves on to the next package.
    /// </summary>
    [Serializable()]
    public class AddClientPackageException : Exception
    {
        public AddClientPackageException() : base() { }
        public AddClientPackageException(string message) : base(message) { }
        public AddClientPackageException(string message, Exception inner) : base(message, inner) { }
        protected AddClientPackageException(
        SerializationInfo info,
        StreamingContext context)
            : base(info, context) { }
    }

    /// <summary>
    /// Wraps any failure of the WMI query in VirtAppClientConfig.OSChangesPersist.
    /// </summary>
    [Serializable()]
    public class XDMachineTypeAnalysisException : Exception
    {
        public XDMachineTypeAnalysisException() : base() { }
        public XDMachineTypeAnalysisException(string message) : base(message) { }
        public XDMachineTypeAnalysisException(string message, Exception inner) : base(message, inner) { }
        protected XDMachineTypeAnalysisException(
        SerializationInfo info,
        StreamingContext context)
            : base(info, context) { }
    }

    /// <summary>
    /// Caught by name in RemoveAllPublishingServers, which logs it and rethrows it unchanged.
    /// </summary>
    [Serializable()]
    public class ComAppVObjectAccessException : Exception
    {
        public ComAppVObjectAccessException() : base() { }
        public ComAppVObjectAccessException(string message) : base(message) { }
        public ComAppVObjectAccessException(string message, Exception inner) : base(message, inner) { }
        protected ComAppVObjectAccessException(
        SerializationInfo info,
        StreamingContext context)
            : base(info, context) { }
    }
}
