/*
 * Does the host game's part: loads the mod from its folder, ends loading, plays a small scene for a
 * little over one five-second pulse while drawing pawns, then prints the mod's log.
 * Usage: dotnet run --project example [mod folder, by default the current directory]
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using VisualBreakRecorder;

namespace Example
{
    // Open windows as the monitor sees them: it reads a text or message field by reflection and
    // skips HUD windows by class name.
    class Dialog_MessageBox : Window
    {
        public string text;
    }

    class Dialog_Notice : Window
    {
        public string message;
    }

    class MainTabWindow : Window
    {
    }

    static class Program
    {
        static void Main(string[] args)
        {
            string modDir = Path.GetFullPath(args.Length > 0 ? args[0] : ".");

            // 1. Load the mod, as the host does.
            string about = Path.Combine(modDir, "About", "About.xml");
            if (File.Exists(about))
                ModLister.AddActiveMod(XDocument.Load(about).Root.Element("packageId").Value, modDir);
            Prefs.DevMode = true;
            new RecorderMod(new ModContentPack(modDir));
            foreach (var type in typeof(RecorderMod).Assembly.GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute), false)))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            LongEventHandler.EndLoading();

            // 2. A game in play, on a 10x10 map whose view rectangle reaches past its east edge.
            Current.ProgramState = ProgramState.Playing;
            Find.TickManager = new TickManager();
            var map = new Map(10, 10);
            Find.CurrentMap = map;
            Find.CameraDriver = new CameraDriver { CurrentViewRect = new CellRect(5, 5, 8, 4) };
            var colonist = new Pawn
            {
                Name = new Name("Ada"),
                LabelShort = "Ada",
                def = new ThingDef { defName = "Human" },
                HitPoints = 100,
                MaxHitPoints = 100,
                Faction = new Faction { Name = "New Arrivals" },
                CurJob = new Job { def = new JobDef { defName = "HaulToCell" } },
                MentalStateDef = new MentalStateDef { defName = "Wander_Sad" },
                needs = new Pawn_NeedsTracker()
            };
            colonist.needs.AllNeeds.Add(new Need { def = new NeedDef { defName = "Food" }, CurLevelPercentage = 0.756f });
            colonist.needs.AllNeeds.Add(new Need { def = new NeedDef { defName = "Rest" }, CurLevelPercentage = 0.3f });
            var meal = Item("MealSimple", 1);
            map.thingGrid.Register(colonist, new IntVec3(5, 0, 5));
            map.thingGrid.Register(new Pawn { LabelShort = "boar", def = new ThingDef { defName = "Boar" } }, new IntVec3(6, 0, 5));
            map.thingGrid.Register(new Fire(), new IntVec3(7, 0, 6));
            map.thingGrid.Register(Item("Silver", 50), new IntVec3(8, 0, 7));
            map.thingGrid.Register(Item("Silver", 30), new IntVec3(9, 0, 8));
            map.thingGrid.Register(meal, new IntVec3(6, 0, 7));
            map.thingGrid.Register(Item("Steel", 75), new IntVec3(7, 0, 7));
            map.thingGrid.Register(Item("Silver", 100), new IntVec3(1, 0, 1));
            Find.UIRoot = new UIRoot_Play
            {
                alerts = new AlertsReadout(
                    new Alert { Active = true, Label = "Low food", Priority = AlertPriority.High },
                    new Alert { Active = false, Label = "Needs warm clothes", Priority = AlertPriority.Medium })
            };
            Find.Selector = new Selector();
            Find.Selector.SelectedObjects.Add(colonist);
            Find.WindowStack = new WindowStack();
            Find.WindowStack.Windows.Add(new Dialog_MessageBox { text = "Raid incoming" });
            Find.WindowStack.Windows.Add(new Dialog_Notice { message = "Game saved" });
            Find.WindowStack.Windows.Add(new MainTabWindow());

            // 3. Frames until a little past one pulse. The first frame's two draws are 0.00005 apart,
            // the one draw-depth collision; later frames draw 0.1 apart.
            var renderer = new PawnRenderer();
            float end = Time.realtimeSinceStartup + 5.5f;
            for (int frame = 0; Time.realtimeSinceStartup < end; frame++)
            {
                GameObject.StepFrame();
                Find.TickManager.TicksGame++;
                PawnRenderUtility.DrawCarriedThing(colonist, new Vector3(5f, frame == 0 ? 0.50005f : 0.6f, 5f), meal);
                renderer.DrawEquipment(new Vector3(5f, 0.5f, 5f), colonist);
                Thread.Sleep(100);
            }
            // Gives the recorder's writer thread time to append the last records.
            Thread.Sleep(500);

            // 4. The mod's log.
            string logPath = Path.Combine(modDir, "Logs", "visual_break.jsonl");
            if (File.Exists(logPath))
                foreach (var line in File.ReadLines(logPath))
                    Console.WriteLine(line);
        }

        static Thing Item(string defName, int stackCount)
        {
            return new Thing { def = new ThingDef { defName = defName, category = ThingCategory.Item }, stackCount = stackCount, LabelShort = defName };
        }
    }
}
