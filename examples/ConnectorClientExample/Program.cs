/*
 * Runs one connector session from a console: it encrypts the password with two fresh salts, opens
 * a ConnectionContext, prints its four levels and probes CheckLevel, then advises two variables,
 * writes them, prints the alarm and event lists and unadvises and disconnects. NLog output is
 * routed to the console beforehand. Any exception prints its type and message and yields exit code
 * 1, and CloseFinally runs on every path.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using NLog;
using NLog.Config;
using NLog.Targets;
using Scada.WebEngine.CryptShared;

namespace Scada.WebEngine.ConnectorClient.Example
{
    /// <summary>
    /// Does a caller's part: log on, check levels, advise and write variables, read alarms and events, log off.
    /// Arguments: [host] [project] [user] [password]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Logging is configured before any connector call, so messages raised during
            // connecting are shown with the indented "native" prefix.
            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(new ConsoleTarget { Layout = "  native ${level}: ${message}" });
            LogManager.Configuration = config;

            // Arguments are positional, so passing only a host keeps the default project, user and
            // password.
            var host = args.Length > 0 ? args[0] : "localhost";
            var project = args.Length > 1 ? args[1] : "DEMO";
            var user = args.Length > 2 ? args[2] : "operator";
            var password = args.Length > 3 ? args[3] : "op123";
            try {
                // The same salt pair is handed both to the encryption and to the ConnectionContext
                // constructor.
                var serverSalt = PasswordCrypt.GetNewSalt();
                var clientSalt = SaltGenerator.GetNewSaltAsULong();
                var encrypted = PasswordCrypt.EncryptPasswort(password, serverSalt, clientSalt);
                Console.WriteLine("Salts {0:x16} {1:x16}, encrypted password {2}", serverSalt, clientSalt, encrypted);

                var context = new ConnectionContext(host, user, encrypted, serverSalt, clientSalt, project);
                Console.WriteLine("Session {0} of '{1}' on {2}/{3}", context.SessionId, user, host, project);
                Console.WriteLine("Levels {0:x8} {1:x8} {2:x8} {3:x8}", context.Level1, context.Level2, context.Level3, context.Level4);
                foreach (var level in new ushort[] { 0, 6, 48, 95, 127 }) {
                    Console.WriteLine("CheckLevel({0}) = {1}", level, context.CheckLevel(level));
                }

                // Handlers are attached before advising, so changes arriving after
                // BulkAdviseVariables are printed; string changes show StringData, all others
                // DoubleData.
                context.BulkChangeEvent += (sender, change) => Console.WriteLine("Change {0} = {1} (status {2:x}, {3:u})",
                    change.VariableName, change.Datatype == BulkChangeDataType.String ? change.StringData : change.DoubleData.ToString(),
                    change.StatusBits, change.Timestamp);
                context.SessionClosed += (sender, closed) => Console.WriteLine("The runtime ended the session");
                context.BulkAdviseVariables(new[] { "Tank1.Level", "Tank1.Product" });
                // SetValue carries both a number and a string: the level writes 63.5 with null
                // text, the product writes 0 with "Milk".
                context.SetValue("Tank1.Level", 63.5, null, 0x1, DateTime.Now);
                context.SetValue("Tank1.Product", 0, "Milk", 0x1, DateTime.Now);

                string xml;
                // One out variable is reused, so each list is printed before the next call
                // overwrites it.
                context.GetAlarmList("", out xml);
                Print("Alarms", xml);
                context.GetEventList("", out xml);
                Print("Events", xml);

                context.BulkUnadvise();
                context.Disconnect();
                Console.WriteLine("Disconnected, session {0}", context.SessionId);
                return 0;
            } catch (Exception e) {
                Console.WriteLine("{0}: {1}", e.GetType().Name, e.Message);
                return 1;
            } finally {
                ConnectionContext.CloseFinally();
            }
        }

        private static void Print(string title, string xml)
        {
            Console.WriteLine(title + ":");
            // Each child of the root becomes one line of its children's values joined by " | ";
            // malformed XML throws and reaches Main's catch.
            foreach (var item in XDocument.Parse(xml).Root.Elements()) {
                Console.WriteLine("  " + string.Join(" | ", item.Elements().Select(e => e.Value)));
            }
        }
    }
}
