/*
 * Critical levels; error replies in the tests carry Five for internal failures.
 */
namespace RalneRex.Src.Enums;

public enum _CriticalLevel
{
    Zero = 0,
    Five = 5
}
