/*
 * Declares an enumeration with no members; only its default zero value exists.
 */
namespace RalneRex.Src.Enums;

public enum _ChannelType
{
}
