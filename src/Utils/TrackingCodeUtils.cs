/*
 * Generates tracking codes made of a three-character prefix followed by a numeric part, and reads
 * that numeric part back as a long. The numeric part is numberPrefix (1 when null) followed by
 * eight digits from the cryptographic random generator, so the returned number always matches the
 * code's digits.
 */
using System.Security.Cryptography;


namespace RalneRex.Src.Utils;

public static class TrackingCodeUtils
{
    public static (string fullCode, long number) GenerateRandomCode(
        string characterPrefix,
        int? numberPrefix
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(characterPrefix);

        // Only the first three characters are used; longer prefixes are cut.
        if (characterPrefix.Length < 3)
        {
            throw new ArgumentException(
                "Character prefix must contain at least three characters.",
                nameof(characterPrefix)
            );
        }

        Span<char> randomBuffer = stackalloc char[8];

        for (int i = 0; i < randomBuffer.Length; i++)
        {
            randomBuffer[i] = (char)('0' + RandomNumberGenerator.GetInt32(10));
        }

        var random = new string(randomBuffer);
        // E.g. prefix ABCD, numberPrefix 42 and random 00731945 give ABC4200731945 and number
        // 4200731945; leading zeros of the random part stay in the code.
        var code = $"{numberPrefix ?? 1}{random}";
        var fullCode = $"{characterPrefix[..3]}{code}";
        return (fullCode, ConvertCodeToNumber(fullCode));
    }

    public static long ConvertCodeToNumber(string code)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);

        if (code.Length <= 3)
        {
            throw new ArgumentException(
                "Code must contain a three-character prefix and a number.",
                nameof(code)
            );
        }

        // long.Parse throws if the text after the prefix is not an integer or exceeds the long
        // range.
        return long.Parse(code[3..]);
    }
}
