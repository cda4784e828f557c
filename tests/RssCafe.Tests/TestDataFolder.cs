using System.Runtime.CompilerServices;

namespace RssCafe.Tests;

/// <summary>
/// Points the program's data folder (<see cref="Program.DataDir"/>, read once from RSSCAFE_DATA) at a fresh
/// temporary folder before any test touches <see cref="Program"/>, so no test writes into the user's own folder.
/// </summary>
static class TestDataFolder
{
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("RSSCAFE_DATA", Path.Combine(Path.GetTempPath(), "rsscafe-tests-" + Guid.NewGuid().ToString("N")));
}
