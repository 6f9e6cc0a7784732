namespace Obrotro.Tests.Part082
{
    using System;
    using System.Linq;
    using Obrotro.Monitor.Repository;
    using Obrotro.Monitor.Model;
    using Obrotro.Monitor.Model.Enums;
    using Obrotro.Monitor.Repository.Helpers;
    using Obrotro.Monitor.Repository.PollDefinitions;
    using Xunit;

    /// <summary>
    /// The shapes that the Monitor's queries take and give: a search filter string, the timeline of a sub-hour
    /// trend, the keys of the usage rows that the data service serves and the machine that a sync poll gives.
    /// </summary>
    public class QueryShapeTests
    {
        [Fact]
        public void AFilterInTheDocumentedFormat_SetsEveryPart()
        {
            var filter = new FilterData("@field:instanceId@fieldType:string@comparisonType:eq@value:12312312312312");

            Assert.Equal("instanceId", filter.Field);
            Assert.Equal("string", filter.FieldType);
            Assert.Equal("eq", filter.ComparisonType);
            Assert.Equal("12312312312312", filter.Value);
        }

        [Fact]
        public void ASubHourTrend_KeepsTheHourOfItsDates()
        {
            Assert.Equal(new DateTime(2024, 3, 5, 14, 30, 0), TrendHelper.AdjustSmartScaleTrendTimelineDate(new DateTime(2024, 3, 5, 14, 30, 45), 30));
        }

        [Fact]
        public void UsageRowsBuiltInALoop_EachHaveTheirOwnKey()
        {
            Assert.Equal(1000, Enumerable.Range(0, 1000).Select(i => new DesktopUsage().Id).Distinct().Count());
            Assert.Equal(1000, Enumerable.Range(0, 1000).Select(i => new MachineUsage().Id).Distinct().Count());
        }

        [Fact]
        public void AMachineFromTheSyncPoll_HasTheRoleOfAPolledMachine()
        {
            var poll = new MachineSyncPoll { SID = "S-1-5-21-1", RegistrationState = "Registered", PowerState = "On", FaultState = "None" };

            Assert.Equal((int)MachineRole.Vda, ((Machine)poll.ConvertPollToModel()).MachineRole);
        }
    }
}
