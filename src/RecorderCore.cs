/*
 * Starts the recorder when the mod loads, watches the screen from a persistent Unity object, and
 * adds a draw-depth check to pawn rendering. Initialize runs once. It opens RobustLogger on
 * Logs/visual_break.jsonl under the mod folder, spawns VisualTelemetryMonitor, and waits for long
 * loading events to finish before patching. The monitor samples the game every five real-time
 * seconds and logs the viewport, the alerts, the selection and open windows. The Harmony prefix
 * compares each draw height with the previous one. Both paths log through RobustLogger. Patch
 * records also depend on an optional menu setting that is read by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Verse;
using UnityEngine;
using RimWorld;

namespace VisualBreakRecorder
{
    /// <summary>
    /// Entry point for the Mod.
    /// This constructor runs when Mods are loaded and starts the recorder.
    /// </summary>
    public class RecorderMod : Mod
    {
        /// <summary>
        /// Passes the mod's root folder, so the log file lives inside the mod directory.
        /// </summary>
        public RecorderMod(ModContentPack content) : base(content)
        {
            RecorderCore.Initialize(content.RootDir.ToString());
        }
    }

    /// <summary>
    /// The Core Logic.
    /// Handles patching and data collection.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class RecorderCore
    {
        /// <summary>
        /// C# runs this before the first use of any member of RecorderCore, including the
        /// Initialize call from RecorderMod. Whichever path reaches Initialize first sets
        /// _initialized, and the other then returns early.
        /// </summary>
        static RecorderCore()
        {
            if (!_initialized)
            {
                // Fallback: if not initialized from Mod constructor
                var metadata = ModLister.GetActiveModWithIdentifier("sentinel.visual.recorder");
                // If no active mod has this identifier, nothing initializes here, and the Mod
                // constructor's call is left to do it.
                if (metadata != null)
                    Initialize(metadata.RootDir.ToString());
            }
        }

        private static string _logPath;
        private static bool _initialized = false;
        /// <summary>
        /// Shared by every patched draw call across all pawns, so each call is compared with
        /// whatever was drawn just before it.
        /// </summary>
        private static float _lastDrawY = 0f;

        public static void Initialize(string rootDir)
        {
            // Guards against the two startup paths, and any repeat call, starting a second writer
            // thread, a second monitor or duplicate patches.
            if (_initialized) return;
            _initialized = true;

            try 
            {
                // Initialize File Paths
                _logPath = System.IO.Path.Combine(rootDir, "Logs", "visual_break.jsonl");
                // Must run before any Log call, because it sets the path and starts the writer
                // thread.
                RobustLogger.Initialize(_logPath);
                
                // Setup Unity Monitoring Object
                SetupMonitorObject();

                if (Prefs.DevMode)
                {
                    RobustLogger.Log("foundation", "Visual Audit Protocol Stabilized");
                }
                
                // Patch Everything (Visual Only)
                var harmony = new Harmony("sentinel.visual.recorder");
                
                // Visuals - patched once the long loading events have finished
                LongEventHandler.ExecuteWhenFinished(() => 
                {
                    // Deferred until loading ends, so the game's types are ready when they are
                    // patched.
                    PatchVisuals(harmony);
                    
                    Log.Message("[Visual Break] Visual Audit Protocol — ONLINE.");
                });
            }
            catch (Exception e)
            {
                // Any failure here, such as the log directory being impossible to create, leaves
                // _initialized true, so no retry happens.
                Log.Error("[Visual Break] Recorder failure: " + e.Message);
            }
        }

        private static void SetupMonitorObject()
        {
            try 
            {
                GameObject recorderObj = new GameObject("BreakRecorderVisualMonitor");
                recorderObj.AddComponent<VisualTelemetryMonitor>();
                // Keeps the monitor alive across scene loads, so sampling continues from the main
                // menu into play.
                UnityEngine.Object.DontDestroyOnLoad(recorderObj);
                Log.Message("[Visual Break] VisualTelemetryMonitor GameObject spawned.");
            }
            catch (Exception ex)
            {
                Log.Error("[Visual Break] Failed to spawn VisualTelemetryMonitor object: " + ex.Message);
            }
        }

        private static void PatchVisuals(Harmony harmony)
        {
            var targetMethods = new MethodInfo[]
            {
                AccessTools.Method(typeof(PawnRenderer), "DrawEquipment"),
                AccessTools.Method(typeof(PawnRenderUtility), "DrawCarriedThing")
            };

            // AccessTools.Method returns null for a method it cannot find; those are skipped, so a
            // missing target just means fewer patches.
            foreach (var m in targetMethods.Where(m => m != null))
            {
                // The same prefix goes on every target. Harmony binds its drawLoc parameter to the
                // target's parameter of that name.
                harmony.Patch(m, prefix: new HarmonyMethod(typeof(RecorderCore), nameof(Prefix_AuditLayer)));
            }
        }

        /// <summary>
        /// A void prefix, so the original draw always runs afterwards.
        /// </summary>
        public static void Prefix_AuditLayer(Vector3 drawLoc)
        {
            float currentY = drawLoc.y;
            // Flags only near-equal heights, not identical ones. For example, 0.5 followed by
            // 0.50005 differs by 0.00005 and is logged, while 0.5 followed by 0.5 differs by 0 and
            // is not.
            if (Math.Abs(currentY - _lastDrawY) > 0f && Math.Abs(currentY - _lastDrawY) < 0.0001f)
            {
                WriteToLog("layer_collision", $"Z-Fighting at Y: {currentY}. Potential flickering detected.");
            }
            // Updated on every call, logged or not, so the next call compares against this height.
            _lastDrawY = currentY;
        }

        public static void WriteToLog(string type, string message)
        {
            // Check if Recorder is enabled via Integrated Menu
            if (!GetMenuSetting("breakRecorderVisual", defaultValue: true)) return;
            RobustLogger.Log(type, message);
        }

        /// <summary>
        /// Reads a bool field from another mod's static settings object by reflection. If the type,
        /// the field or the settings object is missing, the default is returned, and so is it when
        /// the value is not a bool and the cast throws.
        /// </summary>
        private static bool GetMenuSetting(string fieldName, bool defaultValue)
        {
            try 
            {
                var t = AccessTools.TypeByName("UtilityFrameworkMenu.MenuMod");
                if (t != null)
                {
                    var f = AccessTools.Field(t, "settings");
                    if (f != null)
                    {
                        object settings = f.GetValue(null);
                        if (settings != null)
                        {
                            var field = AccessTools.Field(settings.GetType(), fieldName);
                            if (field != null)
                            {
                                return (bool)field.GetValue(settings);
                            }
                        }
                    }
                }
            }
            catch {}
            return defaultValue;
        }
    }

    /// <summary>
    /// Unity Monitor: purely client-side scanner to document visual confusion.
    /// </summary>
    public class VisualTelemetryMonitor : MonoBehaviour
    {
        /// <summary>
        /// Holds the real time of the last sample, measured in seconds since startup.
        /// </summary>
        private float _lastIntervalTime;

        private void Start()
        {
            _lastIntervalTime = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// realtimeSinceStartup keeps counting while the game is paused or sped up, so samples stay
        /// five wall-clock seconds apart.
        /// </summary>
        private void Update()
        {
            float now = Time.realtimeSinceStartup;
            if (now - _lastIntervalTime < 5.0f) return;
            _lastIntervalTime = now;

            try
            {
                // Everything map-related sits inside this try, so a failure skips the radar and
                // selection records for this tick but not the dialog scan below.
                if (Current.ProgramState == ProgramState.Playing && Find.CurrentMap != null && Find.CameraDriver != null)
                {
                    var viewRect = Find.CameraDriver.CurrentViewRect;
                    var visiblePawns = new List<string>();
                    int visibleFireCount = 0;
                    var criticalItemsTally = new Dictionary<string, int>();

                    // Visits every cell of the camera's view rectangle and skips the parts outside
                    // the map.
                    foreach (var cell in viewRect)
                    {
                        if (!cell.InBounds(Find.CurrentMap)) continue;
                        var things = Find.CurrentMap.thingGrid.ThingsAt(cell);
                        foreach (var t in things)
                        {
                            if (t == null) continue;

                            // Detect visible pawns
                            if (t is Pawn p)
                            {
                                // A named pawn uses its short name; an unnamed one, such as an
                                // animal, falls back to its short label.
                                string pName = p.Name != null ? p.Name.ToStringShort : p.LabelShort;
                                string pFaction = p.Faction != null ? p.Faction.Name : "Neutral";
                                string pJob = p.CurJob != null ? p.CurJob.def.defName : "None";
                                string pMental = p.MentalStateDef != null ? p.MentalStateDef.defName : "None";
                                visiblePawns.Add($"{pName} [{pFaction}] (Job: {pJob}, MentalState: {pMental})");
                            }
                            // Detect visible fire
                            else if (t is Fire)
                            {
                                visibleFireCount++;
                            }
                            // Detect critical items (Silver, Gold, Meal, Medicine, Components, Corpse)
                            else if (t.def != null && t.def.category == ThingCategory.Item)
                            {
                                string dName = t.def.defName;
                                // Matches some names exactly and others by substring, so any def
                                // whose name contains Meal, Medicine or Corpse counts.
                                bool isCritical = dName == "Silver" || dName == "Gold" || 
                                                 dName.Contains("Meal") || 
                                                 dName.Contains("Medicine") || 
                                                 dName == "ComponentIndustrial" || 
                                                 dName == "ComponentSpacer" ||
                                                 dName.Contains("Corpse");
                                if (isCritical)
                                {
                                    // Stacks are summed per def name. For example, silver stacks
                                    // of 50 and 30 on screen give Silver: 80.
                                    if (criticalItemsTally.ContainsKey(dName))
                                        criticalItemsTally[dName] += t.stackCount;
                                    else
                                        criticalItemsTally[dName] = t.stackCount;
                                }
                            }
                        }
                    }

                    // Pawns and fires are always written, even when empty or zero; items and
                    // alerts are added only when something is found.
                    var metadata = new Dictionary<string, string>
                    {
                        { "visible_pawns", string.Join(" | ", visiblePawns.ToArray()) },
                        { "visible_fires", visibleFireCount.ToString() }
                    };

                    if (criticalItemsTally.Count > 0)
                    {
                        var criticalStrings = criticalItemsTally.Select(kvp => $"{kvp.Key}: {kvp.Value}").ToArray();
                        metadata["visible_critical_items"] = string.Join(", ", criticalStrings);
                    }

                    // Detect active critical alerts (Dashboard)
                    if (Find.UIRoot is UIRoot_Play uiPlay && uiPlay.alerts != null)
                    {
                        var activeAlertsList = new List<string>();
                        
                        // Reflection: use GetDeclaredFields on the AlertsReadout type
                        var alertsField = AccessTools.GetDeclaredFields(typeof(AlertsReadout))
                            .FirstOrDefault(f => typeof(List<Alert>).IsAssignableFrom(f.FieldType));
                        
                        // The alert list is found as the first declared field on AlertsReadout
                        // whose type can hold a List of Alert. If there is none, the alerts are
                        // omitted.
                        if (alertsField != null)
                        {
                            var alertsList = alertsField.GetValue(uiPlay.alerts) as List<Alert>;
                            if (alertsList != null)
                            {
                                foreach (var alert in alertsList)
                                {
                                    // Only alerts currently showing are recorded, each with its
                                    // priority in parentheses.
                                    if (alert != null && alert.Active)
                                    {
                                        activeAlertsList.Add($"{GetAlertLabel(alert)} ({alert.Priority})");
                                    }
                                }
                            }
                        }

                        if (activeAlertsList.Count > 0)
                        {
                            metadata["active_alerts"] = string.Join(", ", activeAlertsList.ToArray());
                        }
                    }

                    // Log the Grid Radar
                    RobustLogger.Log("viewport_pulse", $"Grid Radar: {visiblePawns.Count} Pawns | {visibleFireCount} Fires on screen", metadata);

                    // Selection Inspector — log selected Thing details
                    if (Find.Selector != null)
                    {
                        // Only a single selection is inspected; with several things selected this
                        // yields nothing and no record is written.
                        Thing selected = Find.Selector.SingleSelectedThing;
                        if (selected != null)
                        {
                            string thingLabel = selected.LabelShort;
                            string defName = selected.def != null ? selected.def.defName : "Unknown";
                            // Things with no hit points, where MaxHitPoints is 0 or less, report
                            // N/A instead of 0/0.
                            string hpStr = selected.MaxHitPoints > 0 ? $"{selected.HitPoints}/{selected.MaxHitPoints}" : "N/A";

                            var selMeta = new Dictionary<string, string>
                            {
                                { "name", thingLabel },
                                { "defName", defName },
                                { "hitpoints", hpStr }
                            };

                            // Extra details for Pawns
                            if (selected is Pawn selPawn)
                            {
                                // Needs & Mood
                                if (selPawn.needs != null && selPawn.needs.AllNeeds != null)
                                {
                                    var needsDesc = new List<string>();
                                    foreach (var need in selPawn.needs.AllNeeds)
                                    {
                                        if (need != null)
                                        {
                                            // P0 formats the level as a whole percentage, so 0.756
                                            // becomes 76 %, with the exact spacing set by the
                                            // current culture.
                                            needsDesc.Add($"{need.def.defName}: {need.CurLevelPercentage:P0}");
                                        }
                                    }
                                    if (needsDesc.Count > 0)
                                    {
                                        selMeta["pawn_needs"] = string.Join(" | ", needsDesc.ToArray());
                                    }
                                }

                                // Faction
                                if (selPawn.Faction != null)
                                {
                                    selMeta["faction"] = selPawn.Faction.Name;
                                }

                                // Current Job
                                if (selPawn.CurJob != null)
                                {
                                    selMeta["current_job"] = selPawn.CurJob.def.defName;
                                }
                            }

                            RobustLogger.Log("selection_inspect", $"Inspecting selected: {thingLabel} ({defName})", selMeta);
                        }
                    }
                }
            }
            catch { }

            // Active Dialog Focus State (Safe Outside of Map Blocks)
            try
            {
                // Runs whatever the program state, so dialogs are logged on the main menu as well
                // as in play.
                if (Find.WindowStack != null && Find.WindowStack.Windows != null)
                {
                    var activeDialogs = new List<string>();
                    foreach (var window in Find.WindowStack.Windows)
                    {
                        if (window == null) continue;
                        // Filtering uses the runtime class name only, so subclasses with other
                        // names are not skipped by these exact matches.
                        string wType = window.GetType().Name;
                        
                        // Skip standard game HUD constants
                        if (wType == "MainTabWindow" || 
                            wType == "Page" || 
                            wType.Contains("Widget") || 
                            wType == "EditWindow" ||
                            wType == "QuickFastForwardWindow" ||
                            wType == "ThingOverlays" ||
                            wType == "AlertsReadout")
                        {
                            continue;
                        }

                        string dialogDetail = "";
                        try
                        {
                            // Try extracting dialog contents via common field names (text, message)
                            var textField = AccessTools.Field(window.GetType(), "text");
                            // Tries a field named text first and looks for message only when no
                            // text field exists. A text field that is null or not a string gives
                            // an empty detail.
                            if (textField != null)
                            {
                                dialogDetail = textField.GetValue(window) as string ?? "";
                            }
                            else
                            {
                                var msgField = AccessTools.Field(window.GetType(), "message");
                                if (msgField != null)
                                {
                                    dialogDetail = msgField.GetValue(window) as string ?? "";
                                }
                            }
                        }
                        catch {}

                        if (!string.IsNullOrEmpty(dialogDetail))
                        {
                            activeDialogs.Add($"{wType}: \"{dialogDetail}\"");
                        }
                        else
                        {
                            // Windows without readable text are still listed by their class name.
                            activeDialogs.Add(wType ?? "");
                        }
                    }

                    // A record is written only when at least one window passes the filter.
                    if (activeDialogs.Count > 0)
                    {
                        var dialogMeta = new Dictionary<string, string>
                        {
                            { "dialogs", string.Join(" | ", activeDialogs.ToArray()) }
                        };
                        RobustLogger.Log("ui_dialog_focus", $"Active UI Dialogs detected: {activeDialogs.Count}", dialogMeta);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Resolves a display label by reflection: a Label property, then a parameterless Label
        /// method, then GetLabel. It returns the first non-null result. Any exception, or no match,
        /// falls back to the alert's class name.
        /// </summary>
        private string GetAlertLabel(Alert alert)
        {
            if (alert == null) return "Unknown Alert";
            try
            {
                var labelProperty = typeof(Alert).GetProperty("Label", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (labelProperty != null)
                {
                    object val = labelProperty.GetValue(alert, null);
                    if (val != null) return val.ToString();
                }

                var labelMethod = typeof(Alert).GetMethod("Label", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (labelMethod != null)
                {
                    object val = labelMethod.Invoke(alert, null);
                    if (val != null) return val.ToString();
                }

                var getLabelMethod = typeof(Alert).GetMethod("GetLabel", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (getLabelMethod != null)
                {
                    object val = getLabelMethod.Invoke(alert, null);
                    if (val != null) return val.ToString();
                }
            }
            catch {}
            
            return alert.GetType().Name;
        }
    }
}
