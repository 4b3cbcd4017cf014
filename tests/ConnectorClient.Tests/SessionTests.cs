/*
 * Runs sessions through ConnectionContext: a logon and its user levels, the exception each refused
 * start maps to, the ways a session ends, and native log messages reaching NLog. Most tests log on
 * through Connect, which encrypts the password with fresh salts.
 */
using System;
using NLog;
using NLog.Config;
using NLog.Targets;
using Scada.WebEngine.CryptShared;
using Xunit;

// All tests share the one runtime of the zrsConnCli stand-in in this process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Scada.WebEngine.ConnectorClient.Tests
{
    public class SessionTests
    {
        // Logs on as a caller does: new salts, the password encrypted with them. Users are those of stubs/runtime.txt.
        internal static ConnectionContext Connect(string user = "operator", string password = "op123",
            string project = "DEMO", string host = "localhost", string connector = "zenonV6")
        {
            var serverSalt = PasswordCrypt.GetNewSalt();
            var clientSalt = SaltGenerator.GetNewSaltAsULong();
            // The context takes the encrypted password together with the same two salts used to
            // encrypt it.
            return new ConnectionContext(host, user, PasswordCrypt.EncryptPasswort(password, serverSalt, clientSalt),
                serverSalt, clientSalt, project, connector);
        }

        [Fact]
        public void ConnectGivesSessionAndTheUsersLevels()
        {
            using (var context = Connect()) {
                Assert.NotEqual(Guid.Empty, context.SessionId);
                Assert.Equal(new uint[] { 0x3f, 0x00010001, 0x80000000, 0x100 },
                    new[] { context.Level1, context.Level2, context.Level3, context.Level4 });
                // The assertions fit level n being bit n mod 32 of Level(n/32 + 1): 48 is bit 16
                // of Level2 (0x00010001), 95 is bit 31 of Level3, 104 is bit 8 of Level4, while 6,
                // 33, 64 and 96 hit clear bits.
                Assert.True(context.CheckLevel(5) && context.CheckLevel(48) && context.CheckLevel(95) && context.CheckLevel(104));
                Assert.False(context.CheckLevel(6) || context.CheckLevel(33) || context.CheckLevel(64) || context.CheckLevel(96));
                Assert.False(context.CheckLevel(128));
            }
        }

        [Fact]
        public void RefusedStartsMapToTheirExceptions()
        {
            Assert.Throws<ScadaSystemConnectionFailedException>(() => Connect(host: "otherhost"));
            Assert.Throws<ProjectNotFoundException>(() => Connect(project: "NOPROJECT"));
            Assert.Throws<LogInFailedException>(() => Connect(password: "wrong"));
            // A plain password with arbitrary salts fails logon, so the constructor needs the
            // encrypted form.
            Assert.Throws<LogInFailedException>(() => new ConnectionContext("localhost", "operator", "op123", 1, 2, "DEMO"));
            // An unknown connector name ends in ConnectionException itself.
            Assert.Throws<ConnectionException>(() => Connect(connector: "zenonV5"));
        }

        [Fact]
        public void DisconnectAndDisposeEndTheSession()
        {
            var context = Connect();
            context.Disconnect();
            Assert.Equal(Guid.Empty, context.SessionId);
            context.Disconnect();

            var disposed = Connect();
            disposed.Dispose();
            Assert.Equal(Guid.Empty, disposed.SessionId);
        }

        [Fact]
        public void CloseFinallyRaisesSessionClosedOnce()
        {
            var context = Connect();
            var closed = 0;
            context.SessionClosed += (sender, args) => closed++;
            // CloseFinally is static yet must reach this open context: it raises SessionClosed on
            // it once and clears its SessionId.
            ConnectionContext.CloseFinally();
            Assert.Equal(1, closed);
            Assert.Equal(Guid.Empty, context.SessionId);
        }

        [Fact]
        public void NativeLogMessagesReachNLog()
        {
            var memory = new MemoryTarget { Layout = "${level}|${message}" };
            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(memory);
            // Swaps the process-wide NLog configuration for a memory target; the finally block
            // resets it.
            LogManager.Configuration = config;
            try {
                Assert.Throws<LogInFailedException>(() => Connect(password: "wrong"));
                Connect().Dispose();
            } finally {
                LogManager.Configuration = null;
            }
            // A refused start is logged at Error with the user's name, a successful one at Debug.
            Assert.Contains(memory.Logs, log => log.StartsWith("Error|StartSession refused") && log.Contains("operator"));
            Assert.Contains(memory.Logs, log => log.StartsWith("Debug|Session of user 'operator' started"));
        }
    }
}
