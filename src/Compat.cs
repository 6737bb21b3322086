namespace BradeNia.AgentSetup;

/// <summary>
/// What .NET's Windows Forms generator writes for net6+, and net48 lacks.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>
/// Path.IsPathFullyQualified, which neither net48 nor Polyfill has, with .NET's rule.
/// </summary>
internal static class PathCompat
{
    extension(Path)
    {
        /// <summary>
        /// On Unix a leading '/'. On Windows a drive letter with a separator ("C:\x"), or a UNC or
        /// device path ("\\server\share", "\\?\C:\x"); "C:x" and "\x" are relative.
        /// </summary>
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
            ? path.StartsWith("/", StringComparison.Ordinal)
            : path.Length >= 2 && IsSeparator(path[0]) && IsSeparator(path[1])
                || path.Length >= 3 && (path[0] | 0x20) is >= 'a' and <= 'z' && path[1] == ':' && IsSeparator(path[2]);
    }

    private static bool IsSeparator(char ch) => ch is '\\' or '/';
}
