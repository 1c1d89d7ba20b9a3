/*
 * A shared PlayedScene fixture stages a scene in the static Find slots, runs one Host.Pulse inside
 * Host.Records, and keeps the records. Three tests then read the last record of each kind from
 * that list. The last test rebuilds Find itself, which is harmless to the others because they read
 * only the stored records. The window classes here are matched by class name, so they stand beside
 * the example's classes of the same names.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using RimWorld;
using Verse;
using Xunit;

namespace VisualBreakRecorder.Tests
{
    /// <summary>
    /// Both fields are set, and the test expects "Raid incoming", so text is read ahead of message.
    /// </summary>
    class Dialog_Both : Window
    {
        public string text = "Raid incoming";
        public string message = "unread";
    }

    class Dialog_Notice : Window
    {
        public string message = "Game saved";
    }

    /// <summary>
    /// Has neither field, so it is expected to be listed by its name alone.
    /// </summary>
    class Dialog_Plain : Window
    {
    }

    /// <summary>
    /// Skipped as a HUD window by its class name, so it is absent from the expected dialogs list.
    /// </summary>
    class MainTabWindow : Window
    {
    }

    /// <summary>
    /// xUnit builds PlayedScene once for this class, so the pulse of a little over five seconds
    /// runs once for the first three tests.
    /// </summary>
    public class VisualTelemetryMonitorTests : IClassFixture<VisualTelemetryMonitorTests.PlayedScene>
    {
        /// <summary>
        /// One sample of a game in play on a 10x10 map, whose view rectangle reaches past its east edge.
        /// </summary>
        public class PlayedScene
        {
            public readonly List<JsonElement> Records;

            public PlayedScene()
            {
                // The view rectangle (5,5,8,4) covers x 5–12 and z 5–8. The map is 10 wide, so
                // cells with x from 10 to 12 are in view but off the map.
                var map = SetUpGame();
                var colonist = new Pawn
                {
                    Name = new Name("Ada"),
                    LabelShort = "Ada",
                    def = new ThingDef { defName = "Human" },
                    HitPoints = 90,
                    MaxHitPoints = 100,
                    Faction = new Faction { Name = "Colony" },
                    CurJob = new Job { def = new JobDef { defName = "HaulToCell" } },
                    MentalStateDef = new MentalStateDef { defName = "Wander_Sad" },
                    needs = new Pawn_NeedsTracker()
                };
                colonist.needs.AllNeeds.Add(new Need { def = new NeedDef { defName = "Food" }, CurLevelPercentage = 0.756f });
                colonist.needs.AllNeeds.Add(new Need { def = new NeedDef { defName = "Rest" }, CurLevelPercentage = 0.3f });
                map.thingGrid.Register(colonist, new IntVec3(5, 0, 5));
                // The boar has no faction, no job and no mental state, and the expected text shows
                // these as "[Neutral]" and "None".
                map.thingGrid.Register(new Pawn { LabelShort = "boar" }, new IntVec3(6, 0, 5));
                map.thingGrid.Register(new Fire(), new IntVec3(7, 0, 5));
                // The two Silver stacks are both in view and are expected as one summed entry: 50
                // + 30 = 80.
                map.thingGrid.Register(Item("Silver", 50), new IntVec3(8, 0, 6));
                map.thingGrid.Register(Item("Silver", 30), new IntVec3(9, 0, 6));
                map.thingGrid.Register(Item("MealSimple", 2), new IntVec3(6, 0, 6));
                map.thingGrid.Register(Item("Corpse_Boar", 1), new IntVec3(6, 0, 6));
                // Silverware and Steel share cell (7,7), which is in view, yet neither appears
                // among the expected critical items.
                map.thingGrid.Register(Item("Silverware", 4), new IntVec3(7, 0, 7));
                map.thingGrid.Register(Item("Steel", 75), new IntVec3(7, 0, 7));
                // Outside the map but inside the view rectangle, and inside the map but out of view.
                map.thingGrid.Register(Item("Silver", 1000), new IntVec3(10, 0, 5));
                // Cell (1,1) is out of view, so these 100 silver are not added; otherwise the
                // total would be 180.
                map.thingGrid.Register(Item("Silver", 100), new IntVec3(1, 0, 1));
                Find.UIRoot = new UIRoot_Play
                {
                    alerts = new AlertsReadout(
                        new Alert { Active = true, Label = "Low food", Priority = AlertPriority.High },
                        new Alert { Active = false, Label = "Needs warm clothes", Priority = AlertPriority.Medium })
                };
                // A single selected object, so Selector.SingleSelectedThing returns the colonist.
                Find.Selector.SelectedObjects.Add(colonist);
                Find.WindowStack.Windows.AddRange(new Window[] { new Dialog_Both(), new Dialog_Notice(), new MainTabWindow(), new Dialog_Plain() });
                Records = Host.Records(Host.Pulse);
            }
        }

        private readonly PlayedScene scene;

        public VisualTelemetryMonitorTests(PlayedScene scene)
        {
            this.scene = scene;
        }

        /// <summary>
        /// Resets every Find slot the monitor reads, including a null UIRoot and a fresh Selector
        /// and WindowStack, so a selection or window from an earlier scene does not carry over.
        /// </summary>
        private static Map SetUpGame()
        {
            var map = new Map(10, 10);
            Current.ProgramState = ProgramState.Playing;
            Find.TickManager = new TickManager();
            Find.CurrentMap = map;
            Find.CameraDriver = new CameraDriver { CurrentViewRect = new CellRect(5, 5, 8, 4) };
            Find.UIRoot = null;
            Find.Selector = new Selector();
            Find.WindowStack = new WindowStack();
            return map;
        }

        private static Thing Item(string defName, int stackCount)
        {
            return new Thing { def = new ThingDef { defName = defName, category = ThingCategory.Item }, stackCount = stackCount, LabelShort = defName };
        }

        /// <summary>
        /// Last picks the latest record of a kind in case the pulse sampled more than once.
        /// </summary>
        private JsonElement Last(string kind) => scene.Records.Last(r => r.Kind() == kind);

        [Fact]
        public void The_viewport_pulse_lists_visible_pawns_fires_critical_items_and_active_alerts()
        {
            var pulse = Last("viewport_pulse");
            // Ada at (5,5) and the boar at (6,5) are in view, and the Fire at (7,5) is the one
            // fire.
            Assert.Equal("Grid Radar: 2 Pawns | 1 Fires on screen", pulse.GetProperty("m").GetString());
            Assert.Equal("Ada [Colony] (Job: HaulToCell, MentalState: Wander_Sad) | boar [Neutral] (Job: None, MentalState: None)", pulse.Meta("visible_pawns"));
            Assert.Equal("1", pulse.Meta("visible_fires"));
            // Exact names and substrings count, stacks are summed, and cells outside the map are skipped.
            Assert.Equal(new[] { "Corpse_Boar: 1", "MealSimple: 2", "Silver: 80" }, pulse.Meta("visible_critical_items").Split(", ").OrderBy(s => s));
            Assert.Equal("Low food (High)", pulse.Meta("active_alerts"));
        }

        [Fact]
        public void The_selected_pawn_is_inspected_with_its_needs_as_percentages_faction_and_job()
        {
            var inspect = Last("selection_inspect");
            Assert.Equal("Ada", inspect.Meta("name"));
            Assert.Equal("Human", inspect.Meta("defName"));
            Assert.Equal("90/100", inspect.Meta("hitpoints"));
            // The expected percentages are formatted with P0 in the current culture, giving 76%
            // and 30% rounded from 0.756 and 0.3.
            Assert.Equal($"Food: {0.756f:P0} | Rest: {0.3f:P0}", inspect.Meta("pawn_needs"));
            Assert.Equal("Colony", inspect.Meta("faction"));
            Assert.Equal("HaulToCell", inspect.Meta("current_job"));
        }

        [Fact]
        public void Open_dialogs_are_listed_with_text_before_message_and_HUD_windows_skipped()
        {
            var focus = Last("ui_dialog_focus");
            Assert.Equal("Dialog_Both: \"Raid incoming\" | Dialog_Notice: \"Game saved\" | Dialog_Plain", focus.Meta("dialogs"));
        }

        [Fact]
        public void A_thing_without_hit_points_is_inspected_with_N_A()
        {
            // Overwrites the fixture's Find state. The other tests hold their records already, so
            // they are unaffected.
            SetUpGame();
            // A plain Thing whose HitPoints and MaxHitPoints are left at 0; it is not a Pawn, so
            // no pawn_needs key is expected.
            Find.Selector.SelectedObjects.Add(Item("Silver", 5));
            var inspect = Host.Records(Host.Pulse).Last(r => r.Kind() == "selection_inspect");
            Assert.Equal("N/A", inspect.Meta("hitpoints"));
            Assert.False(inspect.GetProperty("meta").TryGetProperty("pawn_needs", out _));
        }
    }
}
