using System;

namespace InstallWizard
{
    public static class Extensions
    {
        /// <summary>
        /// Compares dotted numeric versions part by part, so "1.10" is newer than "1.9". A missing
        /// or non-numeric part counts as 0. Returns -1, 0 or 1.
        /// </summary>
        public static int CompareVersions(this string version, string other)
        {
            var a = version.Split('.');
            var b = other.Split('.');
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int.TryParse(i < a.Length ? a[i] : "0", out int x);
                int.TryParse(i < b.Length ? b[i] : "0", out int y);
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        /// <summary>
        /// The string resource named by the key (a leading "#" is dropped), or the key itself.
        /// </summary>
        public static string Localize(this string key)
        {
            return Properties.Resources.ResourceManager.GetString(key.TrimStart('#'), Properties.Resources.Culture) ?? key;
        }
    }
}
