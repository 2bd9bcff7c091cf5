/*
 * Process-wide environment name and production flag, both set by Add. Each call overwrites both
 * values, and until the first call the name is null.
 */
namespace RalneRex.Src.Env
{
    public static class EnvironmentInfo
    {
        public static string EnvironmentName { get; private set; } = default!;
        public static bool IsProduction { get; private set; }

        public static void Add(string environmentName, bool isProduction)
        {
            EnvironmentName = environmentName;
            IsProduction = isProduction;
        }
    }
}
