/*
 * Looks up UI strings by key in the assembly's Resources table for the current UI culture; an
 * unknown key gives null.
 */
using System.Resources;

namespace acad_bimtools.Common
{
    public static class LocalizationManager
    {
        private static readonly ResourceManager Resources = new ResourceManager("acad_bimtools.Properties.Resources", typeof(LocalizationManager).Assembly);

        public static string GetString(string key)
        {
            return Resources.GetString(key);
        }
    }
}
