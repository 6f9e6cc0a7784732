namespace Obrotro.Tests.Part005
{
    using System;
    using Obrotro.UPM.Wmi;
    using Xunit;

    public class TryWithFixHelperTests
    {
        /// <summary>A call that still fails after a fix that reports success throws its error and is not reported as done.</summary>
        [Fact]
        public void CallThatFailsAgainAfterTheFixThrows()
        {
            int calls = 0;
            Assert.Throws<InvalidOperationException>(() =>
                TryWithFixHelper.Do(() => { calls++; throw new InvalidOperationException(); }, ex => true, 1));
            Assert.Equal(2, calls);

            Assert.True(TryWithFixHelper.Do(() => { if (calls++ < 3) throw new InvalidOperationException(); }, ex => true, 1));
        }
    }
}
