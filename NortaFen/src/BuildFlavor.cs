/*
 * Declares one internal string constant, which the compiler inlines wherever it is used.
 */
namespace NortaFen
{
    internal static class BuildFlavor
    {
        internal const string AdminEnrollmentToken = "";
    }
}
