/*
 * Static app-wide settings: a background flag, the running version number, and a newer version
 * with its download page, which start at zero and empty.
 */
using Microsoft.Win32;

namespace EVVETIA {
    class Config {
        static public bool isBackground = false;
        static public float currentVersion = 1.31f;
        public static float newVersion = 0;
        public static string newVersionDownloadPage = "";
    }
}
