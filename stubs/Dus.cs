// Stand-in for the maker's Ixvera.Proglibs.Dus library (not served by any registry): only the
// members that src/ calls, written from those callers.
using System;

namespace Ixvera.Proglibs.Dus
{
    /// <summary>
    /// Thrown by a failed Dus.Assert and by Dus.Fatal.
    /// </summary>
    public class DusException : Exception
    {
        public DusException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Assertions and fatal errors. Both throw, so the caller's operation stops.
    /// </summary>
    public static class Dus
    {
        public static void Assert(bool condition, string message)
        {
            if (!condition) {
                throw new DusException(message);
            }
        }

        /// <summary>
        /// The module, file, line and function name are added to the message.
        /// </summary>
        public static void Assert(bool condition, string message, string module, string file, int line, string function)
        {
            if (!condition) {
                throw new DusException(Where(message, module, file, line, function));
            }
        }

        public static void Fatal(string message)
        {
            throw new DusException(message);
        }

        public static void Fatal(string message, string module, string file, int line, string function)
        {
            throw new DusException(Where(message, module, file, line, function));
        }

        private static string Where(string message, string module, string file, int line, string function)
        {
            return message + " (" + module + ", " + file + ":" + line + ", " + function + ")";
        }
    }
}
