/*
 * Looks up a resource string by key and falls back to the key itself.
 */
namespace InstallWizard
{
    public static class Location
    {
        public static string GetLocalizedString(string key) => key.Localize();
    }
}
