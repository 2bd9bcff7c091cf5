/*
 * Gives an enum value's Description text, falling back to its ToString name, so Level.Medium
 * without a Description yields "Medium".
 */
using System.ComponentModel;
using System.Reflection;

namespace RalneRex.Src.Utils;

public static class EnumFormatting
{
    public static string GetEnumDescription<TEnum>(TEnum value) where TEnum : struct, Enum
    {
        var name = value.ToString();
        return typeof(TEnum).GetField(name)?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;
    }
}
