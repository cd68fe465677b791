/*
 * Gives the program icon, read once from an icon resource embedded in this assembly.
 */
using System.Drawing;
using System.Reflection;

namespace SmartKeyboardWedge.Properties
{
    internal static class Resources
    {
        public static Icon AppIcon { get; } = new Icon(
            Assembly.GetExecutingAssembly().GetManifestResourceStream("SmartKeyboardWedge.Resources.AppIcon.ico"));
    }
}
