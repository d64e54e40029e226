/*
 * Runs once before any test: points the user's data folders (which AppPaths resolves through the
 * XDG variables on Linux) at a fresh temporary folder, so tests never touch the real user data, and
 * runs the tests one after another because several services share files under AppPaths.
 */
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraviVio.Core.Tests;

internal static class TestSetup
{
    [ModuleInitializer]
    internal static void Init()
    {
        var root = Path.Combine(Path.GetTempPath(), "bravivio-tests-" + Environment.ProcessId);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "roaming"));
    }
}
