/*
 * Checks the shape of a single JSON record and the rotation of the log at 10 MB. Both tests go
 * through Host.Records, so they read the live log that every test shares.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Verse;
using Xunit;

namespace VisualBreakRecorder.Tests
{
    public class RobustLoggerTests
    {
        [Fact]
        public void Each_record_is_one_JSON_line_with_the_game_tags_and_escaped_strings()
        {
            Current.ProgramState = ProgramState.Playing;
            // These static slots feed the record's tick, state, speed and pawn-count tags. One
            // pawn is registered on the map, so pawns is expected to be 1.
            Find.TickManager = new TickManager { TicksGame = 42, CurTimeSpeed = TimeSpeed.Fast };
            Find.CurrentMap = new Map(3, 3);
            Find.CurrentMap.thingGrid.Register(new Pawn(), new IntVec3(1, 0, 1));
            // The message holds a quote, a backslash, a newline, a carriage return, a tab and the
            // control character U+0007. All of them need escaping for the record to stay on one
            // line and parse back unchanged.
            string message = "said \"hi\" \\ then\nleft\r\tagain\u0007";

            var record = Assert.Single(Host.Records(() => RobustLogger.Log("json_check", message, new Dictionary<string, string> { { "quote\"key", "back\\slash" } })));

            Assert.True(record.GetProperty("t").TryGetDateTime(out _));
            Assert.Equal("json_check", record.Kind());
            Assert.Equal(message, record.GetProperty("m").GetString());
            Assert.Equal(42, record.GetProperty("tick").GetInt32());
            Assert.Equal("Playing", record.GetProperty("state").GetString());
            Assert.Equal("Fast", record.GetProperty("speed").GetString());
            Assert.Equal(1, record.GetProperty("pawns").GetInt32());
            Assert.Equal("back\\slash", record.Meta("quote\"key"));
        }

        [Fact]
        public void A_log_of_10_MB_rotates_to_1_shifting_older_backups_up_to_3()
        {
            // The empty act waits until both markers are on disk, so the measured length is
            // settled before padding is added.
            Host.Records(() => { });
            long length = new FileInfo(Host.LogPath).Length;
            string head = "{\"s\":\"padding\",\"m\":\"", tail = "\"}\n";
            // The x count is 10485760 − length − head − tail, so the appended line brings the file
            // to exactly 10485760 bytes; every character is ASCII, so characters equal bytes.
            File.AppendAllText(Host.LogPath, head + new string('x', (int)(10 * 1024 * 1024 - length) - head.Length - tail.Length) + tail);
            File.WriteAllText(Host.LogPath + ".1", "{\"s\":\"one\"}\n");
            File.WriteAllText(Host.LogPath + ".2", "{\"s\":\"two\"}\n");
            File.WriteAllText(Host.LogPath + ".3", "{\"s\":\"three\"}\n");

            Host.Records(() => RobustLogger.Log("after_rotation", "fresh"));

            // The full padded file moved to .1 with its size unchanged, .1 moved to .2, and .2
            // moved to .3. The old .3, holding "three", is no longer in any of them.
            Assert.Equal(10 * 1024 * 1024, new FileInfo(Host.LogPath + ".1").Length);
            Assert.Equal("{\"s\":\"one\"}\n", File.ReadAllText(Host.LogPath + ".2"));
            Assert.Equal("{\"s\":\"two\"}\n", File.ReadAllText(Host.LogPath + ".3"));
            Assert.DoesNotContain(Host.Read(Host.LogPath), r => r.Kind() == "padding");
        }
    }
}
