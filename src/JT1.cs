/*
 * The program's resources for the JT1 hardware-reset tool: the files of its bundle, which the
 * build embeds into UpdateTool.exe under the names JT1.<file name>.
 */
using System.IO;
using System.Reflection;

namespace VelvoVo
{
    internal static class JT1
    {
        internal static string JT1_vbs => new StreamReader(Open("JT1.vbs")).ReadToEnd();
        internal static string DelJT1_cmd => new StreamReader(Open("DelJT1.cmd")).ReadToEnd();
        internal static byte[] JT1Toucher_exe => Bytes("JT1Toucher.exe");
        internal static byte[] Driver_Engine_x64_dll => Bytes("Driver_Engine_x64.dll");
        internal static byte[] NTIOLib_sys => Bytes("NTIOLib.sys");
        internal static byte[] NTIOLib_X64_sys => Bytes("NTIOLib_X64.sys");

        private static Stream Open(string fileName) => Assembly.GetExecutingAssembly().GetManifestResourceStream("JT1." + fileName);

        private static byte[] Bytes(string fileName)
        {
            using (Stream stream = Open(fileName))
            {
                MemoryStream bytes = new MemoryStream();
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }
    }
}
