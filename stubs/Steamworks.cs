// Stand-in for Steamworks: Steam is not running here, so SteamApps throws until a test gives it a build id.
using System;

namespace Steamworks
{
    public static class SteamApps
    {
        internal static int? BuildId;

        public static int GetAppBuildId() => BuildId ?? throw new InvalidOperationException("Steamworks is not initialized.");

        public static bool GetCurrentBetaName(out string name, int bufferSize)
        {
            name = null;
            GetAppBuildId();
            return false;
        }
    }
}
