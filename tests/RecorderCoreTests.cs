/*
 * Tests the recorder's start-up and its draw-height check. Host has already loaded the mod, so the
 * first test only inspects the console output captured then, the Harmony prefixes on both draw
 * methods and the log files. The second test runs the example program as a child process against a
 * bad mod folder. The last two call the two patched draw methods back to back between Host.Records
 * markers and look for layer_collision records.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UtilityFrameworkMenu;
using Verse;
using Xunit;

namespace VisualBreakRecorder.Tests
{
    public class RecorderCoreTests
    {
        [Fact]
        public void Loading_opens_the_log_spawns_the_monitor_patches_both_draw_methods_and_writes_foundation()
        {
            Assert.Contains("[Visual Break] VisualTelemetryMonitor GameObject spawned.", Host.LoadOutput);
            Assert.Contains("[Visual Break] Visual Audit Protocol — ONLINE.", Host.LoadOutput);
            foreach (var method in new[] { AccessTools.Method(typeof(PawnRenderer), "DrawEquipment"), AccessTools.Method(typeof(PawnRenderUtility), "DrawCarriedThing") })
            {
                Assert.Contains(Harmony.GetPatchInfo(method).Prefixes, p => p.owner == "sentinel.visual.recorder" && p.PatchMethod.Name == "Prefix_AuditLayer");
            }
            // The rotation test may have moved the first records into a backup.
            var logs = new[] { "", ".1", ".2", ".3" }.SelectMany(suffix => Host.Read(Host.LogPath + suffix));
            // Any of the four files may hold the foundation record, so the assertion searches them
            // all; a file that does not exist reads as empty.
            Assert.Contains(logs, r => r.Kind() == "foundation");
        }

        [Fact]
        public void A_mod_folder_where_Logs_cannot_be_made_ends_in_the_recorder_failure_error()
        {
            // GetTempFileName creates an empty file, and the test passes its path as the mod
            // folder. A Logs directory cannot be created beneath a file, and About/About.xml under
            // it does not exist, so the example registers no packageId.
            string file = Path.GetTempFileName();
            var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), file })
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var process = Process.Start(start);
            // Stdout is read to its end and discarded; stderr is read for the assertion, because
            // the stub's Log.Error writes there.
            process.StandardOutput.ReadToEnd();
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // Exit code 0 shows that the failure was reported and did not escape Main as an
            // exception.
            Assert.Equal(0, process.ExitCode);
            Assert.Contains("[Visual Break] Recorder failure: ", error);
        }

        [Fact]
        public void A_draw_within_0_0001_of_the_previous_height_logs_a_layer_collision()
        {
            var records = Host.Records(() =>
            {
                // The two heights differ by 0.30005 − 0.3 = 0.00005, which is below the 0.0001
                // threshold, so exactly one collision is expected.
                PawnRenderUtility.DrawCarriedThing(null, new Vector3(0f, 0.3f, 0f), null);
                new PawnRenderer().DrawEquipment(new Vector3(0f, 0.30005f, 0f), null);
            });
            var collision = Assert.Single(records, r => r.Kind() == "layer_collision");
            // The expected text interpolates the float, so it uses the current culture's decimal
            // separator.
            Assert.Contains($"Z-Fighting at Y: {0.30005f}.", collision.GetProperty("m").GetString());
        }

        [Fact]
        public void Equal_heights_or_the_menu_setting_turned_off_give_no_layer_collision()
        {
            var equal = Host.Records(() =>
            {
                PawnRenderUtility.DrawCarriedThing(null, new Vector3(0f, 0.7f, 0f), null);
                new PawnRenderer().DrawEquipment(new Vector3(0f, 0.7f, 0f), null);
            });
            Assert.DoesNotContain(equal, r => r.Kind() == "layer_collision");

            // MenuMod.settings is static and shared by every test in the process. The finally
            // block puts back null, the value it has before the menu mod loads.
            MenuMod.settings = new MenuModSettings { breakRecorderVisual = false };
            try
            {
                var off = Host.Records(() =>
                {
                    PawnRenderUtility.DrawCarriedThing(null, new Vector3(0f, 0.9f, 0f), null);
                    // Without the setting turned off, these heights, 0.00005 apart, would log a
                    // collision.
                    new PawnRenderer().DrawEquipment(new Vector3(0f, 0.90005f, 0f), null);
                });
                Assert.DoesNotContain(off, r => r.Kind() == "layer_collision");
            }
            finally
            {
                MenuMod.settings = null;
            }
        }
    }
}
