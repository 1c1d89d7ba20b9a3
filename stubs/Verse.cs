/*
 * Stand-in for the host game's Verse namespace, not the game itself: only the members the mod
 * calls, plus the few the host side (example/ and tests/) needs to set up a scene and end loading.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Verse
{
    public class ModContentPack
    {
        public readonly string RootDir;

        public ModContentPack(string rootDir)
        {
            RootDir = rootDir;
        }
    }

    public abstract class Mod
    {
        /// <summary>
        /// The content pack is ignored in this stub; the game's Mod keeps it and exposes it as
        /// Content.
        /// </summary>
        protected Mod(ModContentPack content)
        {
        }
    }

    public class ModMetaData
    {
        public string RootDir;
    }

    public static class ModLister
    {
        private static readonly Dictionary<string, ModMetaData> activeMods = new Dictionary<string, ModMetaData>();

        /// <summary>
        /// Host side: lists a mod folder as active under its packageId.
        /// </summary>
        public static void AddActiveMod(string packageId, string rootDir)
        {
            activeMods[packageId] = new ModMetaData { RootDir = rootDir };
        }

        public static ModMetaData GetActiveModWithIdentifier(string identifier)
        {
            return activeMods.TryGetValue(identifier, out var mod) ? mod : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute
    {
    }

    public static class Prefs
    {
        public static bool DevMode { get; set; }
    }

    public static class LongEventHandler
    {
        private static readonly Queue<Action> toExecuteWhenFinished = new Queue<Action>();

        public static void ExecuteWhenFinished(Action action)
        {
            toExecuteWhenFinished.Enqueue(action);
        }

        /// <summary>
        /// Host side: loading has ended, so the queued actions run in the order they came.
        /// </summary>
        public static void EndLoading()
        {
            while (toExecuteWhenFinished.Count > 0)
                toExecuteWhenFinished.Dequeue()();
        }
    }

    public static class Log
    {
        /// <summary>
        /// All three write to the process console, warnings and messages to stdout and errors to
        /// stderr, unlike the game, which writes to its own log window and log file. The tests
        /// capture this output.
        /// </summary>
        public static void Message(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("Warning: " + text);
        public static void Error(string text) => Console.Error.WriteLine("Error: " + text);
    }

    public enum ProgramState
    {
        Entry,
        Playing
    }

    public static class Current
    {
        public static ProgramState ProgramState { get; set; }
    }

    public static class Find
    {
        public static Map CurrentMap { get; set; }
        public static CameraDriver CameraDriver { get; set; }
        public static UIRoot UIRoot { get; set; }
        public static Selector Selector { get; set; }
        public static WindowStack WindowStack { get; set; }
        public static TickManager TickManager { get; set; }
    }

    public class CameraDriver
    {
        public CellRect CurrentViewRect { get; set; }
    }

    public record struct IntVec3(int x, int y, int z)
    {
        public bool InBounds(Map map) => x >= 0 && z >= 0 && x < map.width && z < map.height;
    }

    /// <summary>
    /// A rectangle of cells, from its lowest corner, enumerated row by row.
    /// </summary>
    public readonly struct CellRect : IEnumerable<IntVec3>
    {
        private readonly int minX, minZ, width, height;

        public CellRect(int minX, int minZ, int width, int height)
        {
            this.minX = minX;
            this.minZ = minZ;
            this.width = width;
            this.height = height;
        }

        public IEnumerator<IntVec3> GetEnumerator()
        {
            for (int z = minZ; z < minZ + height; z++)
                for (int x = minX; x < minX + width; x++)
                    yield return new IntVec3(x, 0, z);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Map
    {
        internal readonly int width, height;
        public readonly ThingGrid thingGrid = new ThingGrid();
        public readonly MapPawns mapPawns;

        public Map(int width, int height)
        {
            this.width = width;
            this.height = height;
            mapPawns = new MapPawns(thingGrid);
        }
    }

    public class ThingGrid
    {
        private readonly Dictionary<IntVec3, List<Thing>> thingsByCell = new Dictionary<IntVec3, List<Thing>>();

        /// <summary>
        /// Host side: places a thing on a cell.
        /// </summary>
        public void Register(Thing thing, IntVec3 cell)
        {
            if (!thingsByCell.TryGetValue(cell, out var things))
                thingsByCell[cell] = things = new List<Thing>();
            things.Add(thing);
        }

        public IEnumerable<Thing> ThingsAt(IntVec3 cell)
        {
            return thingsByCell.TryGetValue(cell, out var things) ? things : Enumerable.Empty<Thing>();
        }

        internal IEnumerable<Thing> AllThings => thingsByCell.Values.SelectMany(things => things);
    }

    public class MapPawns
    {
        private readonly ThingGrid grid;

        internal MapPawns(ThingGrid grid)
        {
            this.grid = grid;
        }

        public int AllPawnsCount => grid.AllThings.OfType<Pawn>().Count();
    }

    public class Def
    {
        public string defName;
    }

    public enum ThingCategory
    {
        None,
        Item
    }

    public class ThingDef : Def
    {
        public ThingCategory category;
    }

    public class JobDef : Def
    {
    }

    public class MentalStateDef : Def
    {
    }

    public class NeedDef : Def
    {
    }

    public class Thing
    {
        public ThingDef def;
        public int stackCount = 1;
        /// <summary>
        /// Settable in this stub; in the game LabelShort is read-only and derived from the thing,
        /// and a pawn's comes from its name.
        /// </summary>
        public string LabelShort { get; set; }
        public int HitPoints { get; set; }
        public int MaxHitPoints { get; set; }
    }

    public class Name
    {
        public Name(string shortName)
        {
            ToStringShort = shortName;
        }

        public string ToStringShort { get; }
    }

    public class Faction
    {
        public string Name { get; set; }
    }

    public class Job
    {
        public JobDef def;
    }

    public class Need
    {
        public NeedDef def;
        public float CurLevelPercentage { get; set; }
    }

    public class Pawn_NeedsTracker
    {
        public List<Need> AllNeeds { get; } = new List<Need>();
    }

    public class Pawn : Thing
    {
        public Name Name { get; set; }
        public Faction Faction { get; set; }
        public Job CurJob { get; set; }
        public MentalStateDef MentalStateDef { get; set; }
        public Pawn_NeedsTracker needs;
    }

    public class Selector
    {
        /// <summary>
        /// Host side: what the player has selected.
        /// </summary>
        public List<Thing> SelectedObjects { get; } = new List<Thing>();

        public Thing SingleSelectedThing => SelectedObjects.Count == 1 ? SelectedObjects[0] : null;
    }

    public abstract class Window
    {
    }

    public class WindowStack
    {
        public List<Window> Windows { get; } = new List<Window>();
    }

    public abstract class UIRoot
    {
    }

    public enum TimeSpeed
    {
        Paused,
        Normal,
        Fast,
        Superfast
    }

    public class TickManager
    {
        public int TicksGame { get; set; }
        public TimeSpeed CurTimeSpeed { get; set; } = TimeSpeed.Normal;
    }

    /// <summary>
    /// Renderer stand-in: draws nothing. Not inlined, so a Harmony prefix sees each call.
    /// </summary>
    public class PawnRenderer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DrawEquipment(Vector3 drawLoc, Pawn pawn)
        {
        }
    }

    /// <summary>
    /// Renderer stand-in: draws nothing. Not inlined, so a Harmony prefix sees each call.
    /// </summary>
    public static class PawnRenderUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrawCarriedThing(Pawn pawn, Vector3 drawLoc, Thing carriedThing)
        {
        }
    }
}
