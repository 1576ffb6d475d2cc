/*
 * Passes diagnostic messages to the shared mod log at debug level.
 */
using UnityEngine;

namespace MelviRix;

internal static class Diag
{
    internal static void Log(string message) => Kit.Log.LogDebug(message);

    internal static void DumpHierarchy(string title, Transform root, int maxDepth = 8)
    {
    }
}
