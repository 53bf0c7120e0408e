// Stand-in for the obfuscator's runtime that Controls/UserSessionDetails.cs calls. It decodes
// nothing: every hidden-string id gives an empty string, and the init call does nothing.
namespace dg3ypDAonQcOidMs0w
{
    public static class WP6RZJql8gZrNhVA9v
    {
        public static string L3hoFlcqP6(int id) => "";
    }
}

namespace rE4lpnT863QnijKQK5
{
    public static class hHEYokUTtehNq5ji0d
    {
        public static void CQC9x8fzf9e4K() { }
    }
}
