/*
 * Checks that the ConnectionContext constructor rejects an empty host and a null user name with
 * argument exceptions whose ParamName names that parameter.
 */
using System;
using Xunit;

namespace Scada.WebEngine.ConnectorClient.Tests
{
    public class ArgumentTests
    {
        [Fact]
        public void EmptyOrNullArgumentsThrowBeforeConnecting()
        {
            var empty = Assert.Throws<ArgumentException>(() => new ConnectionContext("", "user", "pw", 1, 2, "DEMO"));
            Assert.Equal("host", empty.ParamName);
            var missing = Assert.Throws<ArgumentNullException>(() => new ConnectionContext("localhost", null, "pw", 1, 2, "DEMO"));
            Assert.Equal("userName", missing.ParamName);
        }
    }
}
