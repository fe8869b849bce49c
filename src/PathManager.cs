/*
 * Works out where the server keeps its data. That is the shared application data folder on Windows
 * and the per-user local application data folder elsewhere, created if missing, with an
 * ObrevikDataServer subfolder.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Obrevik.DataServer
{
    public sealed class PathManager
    {
        private readonly string _programDataPath;
        public RunMode RunMode { get; private set; }
        public string ProgramDataPath { get; set; }

        public PathManager(RunMode runMode)
        {
            RunMode = runMode;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                _programDataPath =
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.Create);
            }
            else
            {
                _programDataPath =
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            }
            // The setter is public, so other code can replace this path after construction.
            ProgramDataPath = Path.Combine(
                    _programDataPath,
                    "ObrevikDataServer");
        }

        public string GetRootDirectoryPath()
        {
            // In service mode the root is the data folder. Otherwise it is the folder holding the
            // running process's executable, so the settings file sits beside the program.
            if (RunMode == RunMode.service)
            {
                return ProgramDataPath;
            }
            else
            {
                return Path.GetDirectoryName(
                Process
                .GetCurrentProcess()
                .MainModule
                .FileName);
            }
        }
    }
}
