/*
 * Each test builds its own HostedService, which loads the TraceLogger in a fresh temporary Skyline
 * root on a free local port and is disposed at the end, so no log or config state carries between
 * tests. A test sends commands and messages over the bus, then checks three things: what was
 * published in answer, the files in the Logs directory and the tracepoint config file. The
 * assembly disables parallel test runs, which matters because the host sets process-wide
 * environment variables. The CEIP tests also change the environment through libc.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NationalInstruments.Skyline.TraceLogger.Tests
{
    /// <summary>
    /// Tests of the TraceLogger service, each through the service as the host loads it and joins it to the bus.
    /// </summary>
    public class TraceLoggerServiceTests
    {
        [Fact]
        public void StartsByItsOptionAndShutsDownWithTheFilesClosed()
        {
            using (var host = new HostedService())
            {
                // Loading alone must create the Logs directory and the config file's Data
                // directory.
                Assert.True(Directory.Exists(host.LogDirectory));
                Assert.True(Directory.Exists(Path.GetDirectoryName(host.ConfigFile)));
                // create_log gives the Bus module a second file, Bus.txt, so both log files are
                // open when the service stops.
                host.Command("create_log", "Bus");
                host.Store(("Bus", "one"));

                host.Stop();

                Assert.Equal(ServiceState.ShuttingDown, host.Service.CurrentState);
                foreach (string log in new[] { "log.txt", "Bus.txt" })
                {
                    // An open with FileShare.None throws if any handle is still held, so getting
                    // through the loop shows the service closed log.txt and Bus.txt.
                    using (File.Open(Path.Combine(host.LogDirectory, log), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                    }
                }
            }
        }

        [Fact]
        public void StoresEntriesInTheLogAndRotatesItPastItsMaximumSize()
        {
            using (var host = new HostedService())
            {
                var answer = host.Store(("Bus", "one"));
                // After the file is closed, the next store must reopen and append, so log.txt ends
                // with both lines and is not truncated.
                host.Service.CurrentLogFile.FlushAndClose();
                host.Store(("Other", "two"));

                // The store is acknowledged with a GenericResponse addressed to its Origin.
                Assert.Equal("Bus", (string)answer["GenericResponse"].Single()["Destination"]);
                string[] lines = File.ReadAllLines(Path.Combine(host.LogDirectory, "log.txt"));
                Assert.Equal(2, lines.Length);
                Assert.EndsWith(" Bus: one", lines[0]);
                Assert.EndsWith(" Other: two", lines[1]);

                // With a 100-byte limit, the 100-character entry pushes the file past it. Rotation
                // follows the write, so log.txt, holding three lines, becomes log_1.txt and no
                // log.txt is left.
                host.Service.CurrentLogFile.MaxFileSize = 100;
                host.Store(("Bus", new string('x', 100)));

                Assert.Equal(3, File.ReadAllLines(Path.Combine(host.LogDirectory, "log_1.txt")).Length);
                Assert.False(File.Exists(Path.Combine(host.LogDirectory, "log.txt")));

                // A directory named log.txt stops the log file from being created.
                string blocked = Directory.CreateDirectory(Path.Combine(host.LogDirectory, "log.txt")).FullName;
                // The store runs on a task with a 15-second wait, so a hang fails the test instead
                // of blocking it. Failure here means the store finished and published no
                // GenericResponse.
                var store = Task.Run(() => host.Store(("Bus", "three")));
                bool failed = store.Wait(15000) && !store.Result["GenericResponse"].Any();
                Directory.Delete(blocked);
                Assert.True(failed);
            }
        }

        [Fact]
        public void CreateLogWritesTheEntriesOfItsModuleToALogOfTheirOwn()
        {
            using (var host = new HostedService())
            {
                string path = Path.Combine(host.LogDirectory, "Bus.txt");
                // The reply names the full path of the new module log.
                Assert.Equal("New Log File created: " + path, (string)host.Command("create_log", "Bus")["ResponseText"].Single());

                host.Store(("Bus", "one"), ("Other", "two"));
                host.Service.LogListDictionary["Bus"].FlushAndClose();

                // Bus.txt receives only Bus entries, so Other's entry is not in it.
                Assert.EndsWith(" Bus: one", File.ReadAllLines(path).Single());

                // The tiny limit makes Bus.txt rotate. log.txt must still hold one, two and three,
                // so entries for a module with its own log also go to the main log.
                host.Service.LogListDictionary["Bus"].MaxFileSize = 1;
                host.Store(("Bus", "three"));
                Assert.Equal(3, File.ReadAllLines(Path.Combine(host.LogDirectory, "log.txt")).Length);
            }
        }

        [Fact]
        public void ClearEmptiesTheLogAndDeletesTheRotatedOnes()
        {
            using (var host = new HostedService())
            {
                host.Store(("Bus", "one"));
                host.Command("rotate");
                host.Store(("Bus", "two"));

                // Before the clear, log_1.txt holds "one" and log.txt holds "two". Clear empties
                // log.txt but keeps the file, and deletes log_1.txt.
                Assert.Equal("Logfile(s) Cleared", (string)host.Command("clear")["ResponseText"].Single());

                Assert.Empty(File.ReadAllText(Path.Combine(host.LogDirectory, "log.txt")));
                Assert.False(File.Exists(Path.Combine(host.LogDirectory, "log_1.txt")));
            }
        }

        [Fact]
        public void RotateMovesTheLogsUpOneAndNeedsALog()
        {
            using (var host = new HostedService())
            {
                // Before any entry there is no log file, and the refusal comes back in Error.Args.
                Assert.Equal("No logfile to rotate", (string)host.Command("rotate")["Error"]["Args"].Single());

                host.Store(("Bus", "one"));
                host.Command("rotate");
                host.Store(("Bus", "two"));
                // A successful rotate answers with a null Error.
                Assert.Null(host.Command("rotate")["Error"].Value<JObject>());

                // Each rotation moves every file up one. "one" goes from log.txt to log_1.txt and
                // then to log_2.txt, and "two" moves to log_1.txt, leaving no log.txt until the
                // next store.
                Assert.EndsWith(" Bus: one", File.ReadAllText(Path.Combine(host.LogDirectory, "log_2.txt")).Trim());
                Assert.EndsWith(" Bus: two", File.ReadAllText(Path.Combine(host.LogDirectory, "log_1.txt")).Trim());
                Assert.False(File.Exists(Path.Combine(host.LogDirectory, "log.txt")));
            }
        }

        [Fact]
        public void CaptureSortsEveryLogIntoOneFileAndClearsThem()
        {
            using (var host = new HostedService())
            {
                // With no log files yet, capture reports that and writes nothing.
                Assert.Equal("No logs to capture", (string)host.Command("capture")["ResponseText"].Single());

                // These entries set Time explicitly and carry no Origin. "b" ends up in log_1.txt
                // after the rotate, while "a" and "c" stay in log.txt.
                host.Send("TraceLoggerStoreEntriesRoutedMessage", new { Entries = new[] { new { ModuleName = "Bus", Message = "b", Time = new DateTime(2026, 1, 2) } } });
                host.Command("rotate");
                host.Send("TraceLoggerStoreEntriesRoutedMessage", new { Entries = new[] { new { ModuleName = "Bus", Message = "a", Time = new DateTime(2026, 1, 1) }, new { ModuleName = "Bus", Message = "c", Time = new DateTime(2026, 1, 3) } } });

                string[] response = host.Command("capture")["ResponseText"].Values<string>().ToArray();

                // The capture file's name is read from the reply after its fixed prefix, and it is
                // relative to the Logs directory.
                string capture = response[0].Substring("Captured and sorted logs into ".Length);
                Assert.Equal(new[] { "Captured and sorted logs into " + capture, "Logfile(s) Cleared" }, response);
                // Merging both files by entry time gives a, b, c, each line a millisecond
                // timestamp followed by " Module: Message".
                Assert.Equal(new[] { "2026-01-01 00:00:00.000 Bus: a", "2026-01-02 00:00:00.000 Bus: b", "2026-01-03 00:00:00.000 Bus: c" }, File.ReadAllLines(Path.Combine(host.LogDirectory, capture)));
                // No temporary files are left behind, and the capture ends with a clear, as its
                // second reply line states.
                Assert.Empty(Directory.GetFiles(host.LogDirectory, "*.tmp"));
                Assert.False(File.Exists(Path.Combine(host.LogDirectory, "log_1.txt")));
                Assert.Empty(File.ReadAllText(Path.Combine(host.LogDirectory, "log.txt")));
            }
        }

        [Fact]
        public void OnAndOffSetTheMatchingTracePointsWriteTheConfigAndBroadcast()
        {
            using (var host = new HostedService())
            {
                host.Command("register", "Bus.Send");
                host.Command("register", "Bus.Receive");
                host.Command("register", "Web.Get");

                // The pattern "bus.*" matches case-insensitively, so it takes Bus.Send and
                // Bus.Receive but not Web.Get. The exceptions come back sorted as Alpha, Zeta.
                var answer = host.Send("TraceLoggerCommandRequest", new { Arguments = new[] { "on", "bus.*", "-e", "Zeta", "Alpha" } });

                // The order of the reply lines is not fixed, so they are sorted before comparing.
                Assert.Equal(
                    new[] { "Enabling Bus.Receive     Exceptions: Alpha, Zeta     Time Interval: <none>", "Enabling Bus.Send     Exceptions: Alpha, Zeta     Time Interval: <none>" },
                    answer["TraceLoggerCommandResponse"].Single()["ResponseText"].Values<string>().OrderBy(line => line));
                Assert.Equal(2, answer["TraceLoggerSnapshotBroadcast"].Single()["TracePoints"].Count(point => (bool)point["Enabled"]));
                // The config stores exceptions joined by '|'.
                Assert.Contains("<tracepoint name='Bus.Send' enabled='on' exceptions='Alpha|Zeta' />", File.ReadAllText(host.ConfigFile));

                // "?" matches one character. "off" with an interval turns the point on for the
                // complement, so 08:00-17:00 becomes 17:00-08:00, and the reply reads "Enabling".
                Assert.Equal("Enabling Web.Get     Exceptions: <none>     Time Interval: 17:00-08:00", (string)host.Command("off", "Web.?et", "-t", "08:00-17:00")["ResponseText"].Single());
                Assert.Contains("<tracepoint name='Web.Get' enabled='on' exceptions='' times='17:00-08:00'/>", File.ReadAllText(host.ConfigFile));

                Assert.Equal("Disabling Bus.Send     Exceptions: <none>     Time Interval: <none>", (string)host.Command("disable", "Bus.Send")["ResponseText"].Single());
                // Bus.Receive is already on with these exceptions, differing only in case, so no
                // line is reported.
                Assert.Empty(host.Command("enable", "Bus.Receive", "-e", "alpha", "zeta")["ResponseText"]);
                Assert.Equal("No matching tracepoint: Nope*", (string)host.Command("on", "Nope*")["ResponseText"].Single());
            }
        }

        [Fact]
        public void ListGroupsTheTracePointsBySettingAndTheListRequestAnswersThem()
        {
            using (var host = new HostedService())
            {
                // Seven points are registered, one for each grouping the list distinguishes, plus
                // B.On to test pattern filtering.
                foreach (string name in new[] { "A.Off", "A.OffEx", "A.OnEx", "A.OnExTime", "A.OnTime", "A.On", "B.On" })
                {
                    host.Command("register", name);
                }

                host.Command("off", "A.OffEx", "-e", "E");
                host.Command("on", "A.OnEx", "-e", "E");
                host.Command("on", "A.OnExTime", "-e", "E", "-t", "1-2");
                host.Command("on", "A.OnTime", "-t", "1-2");
                host.Command("on", "A.On", "B.On");

                // List prints groups in a fixed order: off, off with exceptions, on with
                // exceptions, on with exceptions and times, on with times, on. Empty strings
                // separate the groups, and the exact spacing, including the trailing space on the
                // time-only line, is part of the format.
                Assert.Equal(
                    new[] { "off A.Off", string.Empty, "off A.OffEx     !!! Ex: E", string.Empty, "on A.OnEx     !!! Ex: E", string.Empty, "on A.OnExTime     !!! Ex: E  !!! Time Constraints: 1-2", string.Empty, "on A.OnTime   !!! Time Constraints: 1-2 ", string.Empty, "on A.On" },
                    host.Command("list", "a.*")["ResponseText"].Values<string>());
                // Several patterns may be given, and on entries still come before off ones. The
                // empty separators are filtered out here.
                Assert.Equal(new[] { "on B.On", "off A.Off" }, host.Command("list", "B*", "A.Off")["ResponseText"].Values<string>().Where(line => line.Length > 0));

                var answer = host.Send("TraceLoggerTracePointListRequest", new { Origin = "Web" });
                // The list request applies no pattern and answers all seven points.
                Assert.Equal(7, answer["TraceLoggerTracePointListResponse"].Single()["TracePoints"].Count());
            }
        }

        [Fact]
        public void RegisterAddsATracePointOffAndKeepsTheSettingOfAKnownOne()
        {
            using (var host = new HostedService())
            {
                Assert.Equal("done", (string)host.Command("register", "Bus.Send")["ResponseText"].Single());
                host.Command("on", "Bus.Send");

                // A routed registration is acknowledged to its Origin, here Web.
                var answer = host.Send("TraceLoggerRegisterTracePointRoutedMessage", new { Origin = "Web", TracePointName = "Web.Get" });
                // Registering a known point again must keep it on.
                host.Send("TraceLoggerRegisterTracePointRoutedMessage", new { Origin = "Bus", TracePointName = "Bus.Send" });
                // A name containing '&' must survive being written to the config and reread by
                // UpdateFromFile, with the other points' settings intact.
                host.Command("register", "Save & Load");
                host.Service.Registry.UpdateFromFile();

                Assert.Equal("Web", (string)answer["GenericResponse"].Single()["Destination"]);
                Assert.Equal(new[] { "on Bus.Send", "off Web.Get" }, host.Command("list", "Bus.Send", "Web.Get")["ResponseText"].Values<string>().Where(line => line.Length > 0));
                // New points are written to the config as off with no exceptions.
                Assert.Contains("<tracepoint name='Web.Get' enabled='off' exceptions='' />", File.ReadAllText(host.ConfigFile));
            }
        }

        [Fact]
        public void TracePointsAreBroadcastOnRequestAndAfterAHandEdit()
        {
            using (var host = new HostedService())
            {
                host.Command("register", "Bus.Send");

                // The broadcast_tracepoints command publishes exactly one snapshot.
                Assert.Single(host.Send("TraceLoggerCommandRequest", new { Arguments = new[] { "broadcast_tracepoints" } })["TraceLoggerSnapshotBroadcast"]);
                // The routed form publishes the snapshot and also a GenericResponse to its Origin.
                var answer = host.Send("TraceLoggerBroadcastTracePointsRoutedMessage", new { Origin = "Bus" });
                Assert.Single(answer["TraceLoggerSnapshotBroadcast"]);
                Assert.Single(answer["GenericResponse"]);

                int seen = host.Published.Count;
                // The file is edited by hand, not through a command, so only the service's own
                // reading of the file can produce the broadcast.
                File.WriteAllText(host.ConfigFile, "<tracepoints><tracepoint name='Bus.Send' enabled='ON' exceptions='A|B' times='1-2'/></tracepoints>");
                // Reading the file turns 'ON' into true and splits the exceptions on '|'.
                JObject edited = JObject.Parse("{'TracePoints':[{'Name':'Bus.Send','Enabled':true,'Exceptions':['A','B'],'Times':'1-2'}]}");
                bool broadcast = false;
                // The test polls up to 70 times at 100 ms, about 7 seconds, for a snapshot
                // published after the edit.
                for (int wait = 0; wait < 70 && !broadcast; wait++)
                {
                    Thread.Sleep(100);
                    broadcast = host.Published.Skip(seen).Any(message => message.TypeName == "TraceLoggerSnapshotBroadcast" && JToken.DeepEquals(edited, JObject.Parse(message.Body)));
                }

                Assert.True(broadcast);
            }
        }

        [Fact]
        public void AnUnknownCommandAndARequestWithoutArgumentsAreAnsweredWithErrors()
        {
            using (var host = new HostedService())
            {
                JObject unknown = host.Command("bogus", "x");
                // A request without Arguments fails with ArgumentIsInvalid naming the missing
                // field.
                JObject noArguments = host.Send("TraceLoggerCommandRequest", new { })["TraceLoggerCommandResponse"].Single();

                Assert.Equal("Unknown", (string)unknown["Error"]["Code"]["Name"]);
                Assert.Equal("Invalid Command 'bogus'", (string)unknown["Error"]["Args"].Single());
                Assert.Equal("ArgumentIsInvalid", (string)noArguments["Error"]["Code"]["Name"]);
                Assert.Equal("Arguments", (string)noArguments["Error"]["Args"].Single());
            }
        }

        [Fact]
        public void TheCeipRequestTellsTheUsersOptIn()
        {
            using (var host = new HostedService())
            {
                foreach (bool optIn in new[] { true, false })
                {
                    // setenv writes the native process environment, with overwrite 1 replacing the
                    // previous value. "1" must read as opted in and "0" as out.
                    setenv("NI_CEIP_ENABLED", optIn ? "1" : "0", 1);
                    var answer = host.Send("TraceLoggerGetIsCeipEnabledRequest", new { Origin = "Web" });
                    Assert.Equal(optIn, (bool)answer["TraceLoggerGetIsCeipEnabledResponse"].Single()["IsCeipEnabled"]);
                }
            }
        }

        [Fact]
        public void TheWebServiceAnswersItsRootsAndTheCeipSetting()
        {
            using (var host = new HostedService())
            using (var client = new HttpClient())
            {
                setenv("NI_CEIP_ENABLED", "1", 1);
                string operations = "{'operations':{'getSettings':{'available':true,'version':1}}}";

                // The root lists the v1 operations alongside a version string.
                Assert.Equal(JObject.Parse("{'v1':" + operations + ",'version':'23.5.1.49187'}"), Get(client, host.HttpPrefix + "RootEndpoint", 200), JToken.EqualityComparer);
                Assert.Equal(JObject.Parse(operations), Get(client, host.HttpPrefix + "RootEndpointWithVersion/v1", 200), JToken.EqualityComparer);
                // An unknown version answers 404 with a NotFound error body, the status
                // HttpResponse gives that code.
                Assert.Equal("NotFound", (string)Get(client, host.HttpPrefix + "RootEndpointWithVersion/v2", 404)["Code"]["Name"]);
                Assert.Equal(JObject.Parse("{'enabled':true}"), Get(client, host.HttpPrefix + "GetIsCeipEnabled", 200), JToken.EqualityComparer);
            }
        }

        private static JObject Get(HttpClient client, string url, int status)
        {
            // The call blocks on the result. The status is asserted before the body is parsed, so
            // a wrong status fails with a clear message.
            HttpResponseMessage response = client.GetAsync(url).Result;
            Assert.Equal(status, (int)response.StatusCode);
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);
    }
}
