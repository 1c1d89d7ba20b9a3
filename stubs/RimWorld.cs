/*
 * Stand-in for the host game's RimWorld namespace, not the game itself: only the members the mod
 * calls, plus the constructor the host side needs to fill the alerts readout.
 */
using System.Collections.Generic;
using Verse;

namespace RimWorld
{
    public class Fire : Thing
    {
    }

    public enum AlertPriority
    {
        Medium,
        High,
        Critical
    }

    public class Alert
    {
        public bool Active { get; set; }
        public AlertPriority Priority { get; set; }
        public string Label { get; set; }
    }

    public class AlertsReadout
    {
        private readonly List<Alert> allAlerts;

        public AlertsReadout(params Alert[] alerts)
        {
            allAlerts = new List<Alert>(alerts);
        }
    }

    public class UIRoot_Play : UIRoot
    {
        public AlertsReadout alerts;
    }
}
