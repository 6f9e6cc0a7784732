/*
 * Finds every concrete VdaEventPayload type in that class's assembly by reflection. Each one gets
 * every writable string property set to "<name> value", is written with VdaPayloadToString and
 * read back with StringToVdaPayload. The copy must have the same type, EventTime and strings.
 */
namespace Obrotro.Tests.Part029
{
    using System;
    using System.Linq;
    using Obrotro.Monitor.VdaPlugin.VdaCommands;
    using Xunit;

    public class VdaPayloadTests
    {
        /// <summary>Each payload the plug-in sends comes back from its XML as the same type with the same content.</summary>
        [Fact]
        public void EachPayload_RoundTripsThroughItsXml()
        {
            var payloadTypes = typeof(VdaEventPayload).Assembly.GetTypes()
                .Where(t => typeof(VdaEventPayload).IsAssignableFrom(t) && !t.IsAbstract).ToList();
            // Requiring at least twelve types keeps the loop from passing when reflection finds
            // nothing.
            Assert.True(payloadTypes.Count >= 12);

            foreach (var type in payloadTypes)
            {
                // Activator needs a public parameterless constructor on every payload type.
                var payload = (VdaEventPayload)Activator.CreateInstance(type);
                // The workerSid property is left out of both the filling and the check.
                var texts = type.GetProperties().Where(p => p.CanWrite && p.PropertyType == typeof(string) && p.Name != "workerSid").ToList();
                texts.ForEach(p => p.SetValue(payload, p.Name + " value"));

                var back = VdaEventPayload.StringToVdaPayload(payload.VdaPayloadToString());

                Assert.IsType(type, back);
                Assert.Equal(payload.EventTime, back.EventTime);
                texts.ForEach(p => Assert.Equal(p.Name + " value", p.GetValue(back)));
            }
        }
    }
}
