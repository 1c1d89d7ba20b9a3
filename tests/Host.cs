/*
 * Does the host's part once for the whole test run: the recorder's once-guard, its Harmony patches
 * and its writer thread are shared by the process, so the mod is loaded a single time, from a
 * temporary folder, and the tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using UnityEngine;
using Verse;
using VisualBreakRecorder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VisualBreakRecorder.Tests
{
    static class Host
    {
        public static readonly string ModDir = Directory.CreateTempSubdirectory("visual-break-").FullName;
        public static readonly string LogPath = Path.Combine(ModDir, "Logs", "visual_break.jsonl");
        /// <summary>
        /// What the mod printed while it loaded.
        /// </summary>
        public static readonly string LoadOutput;

        static Host()
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            ModLister.AddActiveMod("sentinel.visual.recorder", ModDir);
            Prefs.DevMode = true;
            new RecorderMod(new ModContentPack(ModDir));
            LongEventHandler.EndLoading();
            Console.SetOut(console);
            LoadOutput = output.ToString();
        }

        /// <summary>
        /// Runs act between two marker records and returns the records logged in between, once the
        /// writer thread has appended them.
        /// </summary>
        public static List<JsonElement> Records(Action act)
        {
            string id = Guid.NewGuid().ToString();
            RobustLogger.Log("test_start", id);
            act();
            RobustLogger.Log("test_end", id);
            for (var deadline = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < deadline; Thread.Sleep(20))
            {
                var records = Read(LogPath);
                int start = records.FindIndex(r => r.GetProperty("m").GetString() == id);
                int end = records.FindLastIndex(r => r.GetProperty("m").GetString() == id);
                if (start >= 0 && end > start)
                    return records.GetRange(start + 1, end - start - 1);
            }
            throw new TimeoutException("The writer thread appended no end marker.");
        }

        /// <summary>
        /// The complete lines of a log file, parsed; a line still being appended is left out.
        /// </summary>
        public static List<JsonElement> Read(string path)
        {
            if (!File.Exists(path)) return new List<JsonElement>();
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            string text = new StreamReader(stream).ReadToEnd();
            return text.Split('\n').SkipLast(1).Select(line => JsonDocument.Parse(line).RootElement).ToList();
        }

        /// <summary>
        /// Engine frames for a little over five real seconds, so the monitor samples at least once.
        /// </summary>
        public static void Pulse()
        {
            float end = Time.realtimeSinceStartup + 5.25f;
            while (Time.realtimeSinceStartup < end)
            {
                GameObject.StepFrame();
                Thread.Sleep(50);
            }
        }

        public static string Kind(this JsonElement record) => record.GetProperty("s").GetString();

        public static string Meta(this JsonElement record, string key) => record.GetProperty("meta").GetProperty(key).GetString();
    }
}
