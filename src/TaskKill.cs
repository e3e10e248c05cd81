/*
 * Ends every running process whose image name matches, '*' standing for any characters, through
 * Windows' taskkill /F /IM, and waits until that is done.
 */
using System.Diagnostics;

namespace VelvoVo
{
    internal static class TaskKill
    {
        public static void Taskkill(string imageName)
        {
            ProcessStartInfo info = new ProcessStartInfo("taskkill", "/F /IM \"" + imageName + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
            }
        }
    }
}
