/*
 * Marker attribute, at most one per property, flagging broker-polled properties.
 */
using System;

namespace Obrotro.Monitor.Repository.PollDefinitions
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class BrokerPollAttribute : Attribute
    {
    }
}
