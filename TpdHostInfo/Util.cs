using System;

namespace TpdHostInfo
{
    public class Util
    {
        /// <summary>
        /// Writes the exception, with its inner exceptions and stack, to both logs.
        /// </summary>
        public static void PrintException(Exception e)
        {
            Log.Write(TraceLevel.Minimal, "Exception: " + e);
            LogMyTrace.Write(TraceLevel.Minimal, "Exception: " + e);
        }

        public static bool ConvertToInt(string s, out int value)
        {
            return int.TryParse(s, out value);
        }
    }
}
