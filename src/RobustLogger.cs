/*
 * Turns game-state snapshots into JSON-lines records and appends them to a size-rotated log file
 * without making callers wait on disk I/O. Log formats one line, adds the game's tick, state,
 * speed and pawn count, and pushes it onto a shared queue under _lock. ProcessQueue runs on a
 * background thread started by Initialize. It drains the whole queue under the same lock, checks
 * whether the file needs rotating, and writes the batch outside the lock. Initialize must run
 * before Log, because it sets _logPath and starts the only consumer of the queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace VisualBreakRecorder
{
    public static class RobustLogger
    {
        // Thread-Safe Queue
        private static readonly Queue<string> _logQueue = new Queue<string>();
        /// <summary>
        /// The monitor for both the queue and the writer thread: Log enqueues and pulses on it, and
        /// ProcessQueue waits on it.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Read by the writer loop outside the lock; volatile makes each loop check and each wakeup
        /// see the current value.
        /// </summary>
        private static volatile bool _running = true;
        
        private static string _logPath;
        private static Thread _writerThread;
        
        // Configuration
        private static readonly long MaxFileSize = 10 * 1024 * 1024; // 10 MB
        /// <summary>
        /// Number of numbered backups kept beside the live file, so at most the live file plus .1
        /// to .3 exist after rotation.
        /// </summary>
        private static readonly int MaxBackups = 3;

        /// <summary>
        /// Sets the path, creates its directory, rotates an oversized leftover file once, then
        /// starts the writer thread. The thread is a background thread, so it does not keep the
        /// process alive on exit.
        /// </summary>
        public static void Initialize(string logFilePath)
        {
            _logPath = logFilePath;
            
            // Ensure Directory Exists
            string dir = Path.GetDirectoryName(_logPath);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // --- Rotation Logic ---
            RotateIfNeeded();

            // --- Start Worker Thread ---
            _writerThread = new Thread(ProcessQueue)
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
                Name = "RobustLogger-" + Path.GetFileNameWithoutExtension(logFilePath)
            };
            _writerThread.Start();
        }

        /// <summary>
        /// Builds one JSON object and ends it with a newline, so each call becomes exactly one line
        /// of the file. The write itself happens later on the writer thread, so this returns as
        /// soon as the line is queued.
        /// </summary>
        public static void Log(string type, string message, Dictionary<string, string> customMetadata = null)
        {
            // Build the JSON object string
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            // The "o" format gives a round-trip ISO 8601 UTC timestamp such as
            // 2000-01-01T00:00:00.0000000Z.
            sb.AppendFormat("\"t\":\"{0}\",", DateTime.UtcNow.ToString("o")); // ISO 8601
            sb.AppendFormat("\"s\":\"{0}\",", EscapeJson(type)); // Source/Type
            sb.AppendFormat("\"m\":\"{0}\"", EscapeJson(message)); // Message

            // --- Contextual Tags ---
            int tick = -1;
            string state = "MainMenu";
            string speed = "None";
            int pawnCount = 0;

            // Game globals may not exist yet, for example during startup, so any exception leaves
            // the tags at their defaults. Values set before the failure are kept, so state can
            // read Playing while tick stays -1.
            try 
            {
                if (Verse.Current.ProgramState == Verse.ProgramState.Playing)
                {
                    state = "Playing";
                    tick = Verse.Find.TickManager != null ? Verse.Find.TickManager.TicksGame : -1;
                    speed = Verse.Find.TickManager != null ? Verse.Find.TickManager.CurTimeSpeed.ToString() : "Unknown";
                    if (Verse.Find.CurrentMap != null && Verse.Find.CurrentMap.mapPawns != null)
                    {
                        pawnCount = Verse.Find.CurrentMap.mapPawns.AllPawnsCount;
                    }
                }
            } 
            catch {}

            sb.AppendFormat(",\"tick\":{0}", tick);
            sb.AppendFormat(",\"state\":\"{0}\"", state);
            sb.AppendFormat(",\"speed\":\"{0}\"", speed);
            sb.AppendFormat(",\"pawns\":{0}", pawnCount);

            // Append Custom Metadata
            if (customMetadata != null && customMetadata.Count > 0)
            {
                sb.Append(",\"meta\":{");
                int i = 0;
                foreach (var kvp in customMetadata)
                {
                    if (i > 0) sb.Append(",");
                    // Keys and values are escaped the same way as the message, so a null or empty
                    // value is written as an empty string.
                    sb.AppendFormat("\"{0}\":\"{1}\"", EscapeJson(kvp.Key), EscapeJson(kvp.Value));
                    i++;
                }
                sb.Append("}");
            }

            sb.Append("}\n");

            lock (_lock)
            {
                _logQueue.Enqueue(sb.ToString());
                // Wakes the writer if it is blocked in Monitor.Wait, so the new line is written
                // without waiting out the one-second timeout.
                Monitor.Pulse(_lock);
            }
        }

        private static string EscapeJson(string val)
        {
            if (string.IsNullOrEmpty(val)) return "";
            // Backslashes are doubled first, so the backslashes added by the later replacements
            // are not doubled again. For example, a"b becomes a\"b, not a\\"b.
            // Any other control character is written as \u00XX, so the line stays valid JSON.
            return Regex.Replace(val.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t"),
                "[\u0000-\u001f]", m => "\\u" + ((int)m.Value[0]).ToString("x4"));
        }

        private static void RotateIfNeeded()
        {
            try 
            {
                if (!File.Exists(_logPath)) return;
                
                FileInfo fi = new FileInfo(_logPath);
                // Rotation only happens at or above 10 MB; a 10,485,759-byte file is left as it
                // is.
                if (fi.Length < MaxFileSize) return;

                // Renaming chain: log.3 -> delete, log.2 -> log.3, log.1 -> log.2, log -> log.1
                for (int i = MaxBackups - 1; i >= 1; i--)
                {
                    // With MaxBackups 3 the loop runs for i = 2 and then 1. It moves .2 to .3 and
                    // then .1 to .2, and any existing destination is deleted first, because
                    // File.Move fails if the target exists.
                    string src = $"{_logPath}.{i}";
                    string dst = $"{_logPath}.{i + 1}";
                    if (File.Exists(src))
                    {
                        if (File.Exists(dst)) File.Delete(dst);
                        File.Move(src, dst);
                    }
                }
                
                string backup1 = _logPath + ".1";
                if (File.Exists(backup1)) File.Delete(backup1);
                // The live file becomes .1, so the next append creates a fresh, empty log.
                File.Move(_logPath, backup1);
            }
            catch (Exception ex)
            {
                // Failures only log a warning, so appending carries on to the unrotated file.
                Verse.Log.Warning("RobustLogger rotation error: " + ex.Message);
            }
        }

        private static void ProcessQueue()
        {
            List<string> batch = new List<string>();
            
            while (_running)
            {
                // Lock and Wait
                lock (_lock)
                {
                    // The one-second timeout makes the thread re-check _running even if no pulse
                    // arrives.
                    while (_logQueue.Count == 0 && _running)
                    {
                        Monitor.Wait(_lock, 1000); // Wait up to 1s
                    }

                    // Exits only once stopped and the queue is empty, so lines already queued are
                    // written before the thread ends.
                    if (!_running && _logQueue.Count == 0) return;

                    // Batch Dequeue
                    while (_logQueue.Count > 0)
                    {
                        // Takes every pending line at once, so producers are blocked only for the
                        // dequeue and never for the disk write.
                        batch.Add(_logQueue.Dequeue());
                    }
                }

                // Write (Disk I/O)
                if (batch.Count > 0)
                {
                    try
                    {
                        // Checked before each batch, so the file can grow past the limit by at
                        // most one batch before it rotates.
                        RotateIfNeeded(); 
                        
                        // Fast Append
                        File.AppendAllText(_logPath, string.Join("", batch.ToArray()));
                    }
                    catch 
                    {
                        // Silent fail to prevent cascade
                    }
                    // The batch is cleared even after a failed write, so those lines are dropped
                    // rather than retried.
                    batch.Clear();
                }
            }
        }
    }
}
