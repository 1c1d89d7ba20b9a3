/*
 * Stand-in for the optional menu mod, not the mod itself: its settings object, null until that mod
 * has loaded, with the one setting the recorder reads.
 */
namespace UtilityFrameworkMenu
{
    public class MenuMod
    {
        public static MenuModSettings settings;
    }

    public class MenuModSettings
    {
        public bool breakRecorderVisual = true;
    }
}
