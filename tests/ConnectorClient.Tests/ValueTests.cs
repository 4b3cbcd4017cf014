using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Scada.WebEngine.ConnectorClient.Tests
{
    public class ValueTests
    {
        [Fact]
        public void AdvisedSessionIsToldOfAnotherSessionsWrites()
        {
            using (var reader = SessionTests.Connect())
            using (var writer = SessionTests.Connect("admin", "secret")) {
                var reports = new List<BulkChangeEventArgs>();
                reader.BulkChangeEvent += (sender, args) => reports.Add(args);
                // Advising reports each variable's current value at once, in the order given,
                // together with its datatype.
                reader.BulkAdviseVariables(new[] { "Tank1.Level", "Tank1.Product" });
                Assert.Equal(new[] { "Tank1.Level:Double", "Tank1.Product:String" },
                    reports.Select(r => r.VariableName + ":" + r.Datatype));

                reports.Clear();
                // AddTicks(1234567) adds 0.1234567 s. FILETIME also counts 100 ns ticks, so the
                // timestamp must come back to the exact tick.
                var written = new DateTime(2026, 12, 1, 8, 30, 15, DateTimeKind.Utc).AddTicks(1234567);
                // A numeric write passes null as the text. A text write passes its value in the
                // text and 0 as the number.
                writer.SetValue("Tank1.Level", 77.5, null, 0x10, written);
                writer.SetValue("Tank1.Product", 0, "Oil", 0x20, written);
                // Reports are checked without waiting, so they arrive before SetValue returns.
                Assert.Equal(2, reports.Count);
                Assert.Equal(77.5, reports[0].DoubleData);
                Assert.Equal("Oil", reports[1].StringData);
                Assert.Equal(new ulong[] { 0x10, 0x20 }, reports.Select(r => r.StatusBits));
                Assert.All(reports, r => Assert.Equal(written, r.Timestamp));

                reader.BulkUnadvise();
                writer.SetValue("Tank1.Level", 12, null, 0, DateTime.Now);
                // After BulkUnadvise, further writes add no reports.
                Assert.Equal(2, reports.Count);
            }
        }

        [Fact]
        public void RefusedWritesAndAdvisesRaiseConnectionException()
        {
            using (var context = SessionTests.Connect()) {
                // A refused write puts the library's error text, which names the variable, into
                // the exception message.
                Assert.Contains("No.Such",
                    Assert.Throws<ConnectionException>(() => context.SetValue("No.Such", 1, null, 0, DateTime.Now)).Message);
                Assert.Contains("empty value",
                    Assert.Throws<ConnectionException>(() => context.SetValue("Line1.Batch", 1, "", 0, DateTime.Now)).Message);
                // A timestamp in the future is refused.
                Assert.Contains("future",
                    Assert.Throws<ConnectionException>(() => context.SetValue("Pump1.Speed", 1, null, 0, DateTime.Now.AddHours(1))).Message);
                // One unknown name makes the whole advise fail.
                Assert.Throws<ConnectionException>(() => context.BulkAdviseVariables(new[] { "Pump1.Speed", "No.Such" }));
            }
        }

        [Fact]
        public void AlarmListIsNewestFirstAndFiltersByVariable()
        {
            using (var context = SessionTests.Connect()) {
                string xml;
                context.GetAlarmList("", out xml);
                var times = XDocument.Parse(xml).Root.Elements("Alarm").Select(a => (long)a.Element("ms_timestamp")).ToList();
                // The alarms are newest first, each exactly 3600000 ms (one hour) apart.
                Assert.Equal(new[] { 1765368000000, 1765364400000, 1765360800000, 1765357200000 }, times);

                // The filter string is a variable name.
                context.GetAlarmList("Tank1.Level", out xml);
                var alarms = XDocument.Parse(xml).Root.Elements("Alarm").ToList();
                Assert.Equal(new[] { "Level low", "Level high" }, alarms.Select(a => (string)a.Element("text")));
                Assert.All(alarms, a => Assert.Equal("Tank1.Level", (string)a.Element("variable")));
            }
        }

        [Fact]
        public void EventListShowsWritesAndFiltersByTimestamp()
        {
            using (var context = SessionTests.Connect()) {
                string xml;
                context.SetValue("Pump1.Speed", 1500, null, 0, DateTime.Now);
                context.GetEventList("", out xml);
                var latest = XDocument.Parse(xml).Root.Elements("Event").First();
                Assert.Equal("operator", (string)latest.Element("user"));
                Assert.Contains("Pump1.Speed = 1500", (string)latest.Element("text"));

                // The pause gives the second write a later millisecond timestamp than latest.
                Thread.Sleep(5);
                context.SetValue("Pump1.Speed", 1600, null, 0, DateTime.Now);
                // Only events after the given ms_timestamp are returned, so the write at that
                // timestamp is excluded.
                context.GetEventList("<Event><ms_timestamp>" + (long)latest.Element("ms_timestamp") + "</ms_timestamp></Event>", out xml);
                Assert.Equal(new[] { "Pump1.Speed = 1600" },
                    XDocument.Parse(xml).Root.Elements("Event").Select(e => (string)e.Element("text")));
            }
        }
    }
}
