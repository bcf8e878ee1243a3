using System.Runtime.CompilerServices;

namespace RaceDirector.Classes
{
    /// <summary>
    /// The calling source file, passed on as the className of Logging.Info/Warn/Error.
    /// </summary>
    public static class CodeLocation
    {
        public static string Stamp([CallerFilePath] string file = null) => file;
    }
}
