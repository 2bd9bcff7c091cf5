/*
 * Log levels for GarralinLogDto; Exception is the only member declared.
 */
namespace RalneRex.Src.GarralinLog
{
    public enum GarralinLogLevel
    {
        Exception
    }
}
