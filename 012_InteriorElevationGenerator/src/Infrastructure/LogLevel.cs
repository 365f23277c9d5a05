/*
 * Defines four log severities, Debug through Error, with ascending integer values.
 */
namespace InteriorElevationGenerator.Infrastructure
{
    public enum LogLevel
    {
        Debug = 0,
        Info,
        Warning,
        Error
    }
}
