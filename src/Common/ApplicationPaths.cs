/*
 * Exposes the application's base directory once, with any trailing directory separator removed.
 */
using System;
using System.IO;

namespace Common;

public static class ApplicationPaths
{
    public static string BaseDirectory { get; } =
        Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
}
