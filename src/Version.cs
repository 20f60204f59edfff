/*
 * Keeps the program's version text as a compile-time constant.
 */
namespace OdinsKnot
{
    internal static class BuildInfo
    {
        /// <summary>
        /// Being const, this value is copied into each use when compiled.
        /// </summary>
        public const string Version = "0.1.3";
    }
}
