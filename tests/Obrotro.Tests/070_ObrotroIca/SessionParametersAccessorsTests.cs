namespace Obrotro.Tests.Part070
{
    using System;
    using Obrotro.Ica;
    using Obrotro.Tests.Accessors;
    using Xunit;

    [Collection("Registry")]
    public class SessionParametersAccessorsTests
    {
        [Fact]
        public void ReadsTheSessionsConnectionValues()
        {
            Guid key = Guid.NewGuid();
            string connection = @"Software\Obrotro\Ica\Session\" + PolicyValues.Session + @"\Connection";
            using (new PolicyValues()
                .Set(connection, "UserSid", "S-1-5-21-1")
                .Set(connection, "CtxSessionKey", "abc")
                .Set(connection, "INetClient", 1)
                .Set(@"Software\Obrotro\Ica\Session\CtxSessions", key.ToString("B"), PolicyValues.Session.ToString()))
            {
                var settings = new SessionParametersAccessors(key);
                Assert.Equal("S-1-5-21-1", settings.UserSid);
                Assert.Equal("abc", settings.GalretiaSessionKey);
                Assert.True(settings.InternetClient);
                Assert.Equal(0, new SessionParametersAccessors(PolicyValues.Session).ClientProductId);
            }
        }
    }
}
