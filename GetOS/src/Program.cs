/*
 * Reads the running system's platform and version numbers, maps them to a code that grows with
 * Windows release order, and lets the program exit with code 0 or 3 based on it. Main calls
 * GetOSVersion once. That call stores a matching display name in the shared static osName, and
 * Main then compares the returned code with one threshold. Anything below Vista gets a message box
 * and exit code 3; Vista or newer gets exit code 0.
 */
using System;
using System.Windows.Forms;

namespace GetOS
{
    static class Program
    {
        /// <summary>
        /// GetOSVersion writes this on every path before returning, so after the call it always
        /// names the same case as the returned code, or is "Unknown" when the code is -1.
        /// </summary>
        public static string osName;
        /// <summary>
        /// Checks the OS version and sets ExitCode.
        /// </summary>
        /// <returns>0: Vista/Win2008Server or newer
        /// 3: Windows XP or older, or the OS could not be determined
        /// </returns>
        [STAThread]
        static int Main()
        {
            int OsVersion = GetOSVersion();
            // Because the codes follow release order, one comparison is enough: Win2003 (9) fails
            // and Vista (10) passes. Win CE (0) and unrecognized systems (-1) also fall below 10,
            // so they get exit code 3 as well.
            if (OsVersion < 10) //Windows Vista = 10
            {
                MessageBox.Show("Windows XP and older are not supported.");
                Environment.ExitCode = 3;
                return 3;
            }
            Environment.ExitCode = 0;
            return 0;
        }
        /// <summary>
        /// Returns a code that sorts in release order: 1 for Win 3.1 up to 14 for Win10/Win11, 0 for Win
        /// CE and -1 otherwise. Also sets osName to match.
        /// </summary>
        static private int GetOSVersion()
        {
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32S:
                    osName = "Win 3.1";
                    return 1;
                case PlatformID.Win32Windows:
                    // The Win32Windows family is told apart by minor version only: 0, 10 and 90
                    // are matched here. Any other minor breaks out to the "Unknown" result.
                    switch (Environment.OSVersion.Version.Minor)
                    {
                        case 0:
                            osName = "Win95";
                            return 2;
                        case 10:
                            osName = "Win98";
                            return 3;
                        case 90:
                            osName = "WinME";
                            return 4;
                    }
                    break;
                case PlatformID.Win32NT:
                    // NT versions are matched on major first and on minor only for majors 5 and 6.
                    // For example, version 6.1 gives code 11.
                    switch (Environment.OSVersion.Version.Major)
                    {
                        case 3:
                            osName = "NT 3.51";
                            return 5;
                        case 4:
                            osName = "NT 4.0";
                            return 6;
                        case 5:
                            switch (Environment.OSVersion.Version.Minor)
                            {
                                case 0:
                                    osName = "Win2000";
                                    return 7;
                                case 1:
                                    osName = "WinXP";
                                    return 8;
                                case 2:
                                    osName = "Win2003";
                                    return 9;
                            }
                            break;
                        case 6:
                            switch (Environment.OSVersion.Version.Minor)
                            {
                                case 0:
                                    osName = "Vista/Win2008Server";
                                    return 10;
                                case 1:
                                    osName = "Win7/Win2008Server R2";
                                    return 11;
                                case 2:
                                    osName = "Win8/Win2012Server";
                                    return 12;
                                case 3:
                                    osName = "Win8.1";
                                    return 13;
                            }
                            break;
                        // Only the major version is checked here, with no build number, so Win10
                        // and Win11 both get code 14.
                        case 10:
                            osName = "Win10/Win11";
                            return 14;
                    }
                    break;
                case PlatformID.WinCE:
                    osName = "Win CE";
                    return 0;
            }

            // Reached for any platform or version pair not listed above, such as an NT major other
            // than 3 to 6 or 10.
            osName = "Unknown";
            return -1;
        }
    }
}
