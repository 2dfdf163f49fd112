/*
 * Static logging entry points; MimicGuard calls Error with the failing feature's name, exception
 * type, message and stack trace.
 */
using System.Diagnostics;

namespace evderix.Mimic
{
    // ログはリリースビルドから消す。
    // Conditional した呼び出しは引数の評価ごと呼び出し元から消える
    internal static class MimicLog
    {
        /// <summary>
        /// Each call is removed along with its arguments unless DEBUG is defined.
        /// </summary>
        [Conditional("DEBUG")]
        public static void Info(string message)
        {}

        [Conditional("DEBUG")]
        public static void Warn(string message)
        {}

        [Conditional("DEBUG")]
        public static void Error(string message)
        {}

        [Conditional("DEBUG")]
        public static void Describe(ref string target, string text)
        {}
    }
}
