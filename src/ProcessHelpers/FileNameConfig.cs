/*
 * Builds the settings file path from the running executable: same folder, same base name,
 * extension .ini, e.g. Tool.exe gives that folder plus \Tool.ini.
 */
using System;

namespace ProcessHelpers
{
    static class FileNameConfig
    {
        public static string Get()
        {
            String thisProcessFileName = ThisProcess.FileName();
            String path = System.IO.Path.GetDirectoryName(thisProcessFileName);
            String file = System.IO.Path.GetFileNameWithoutExtension(thisProcessFileName) + ".ini";

            return path + "\\" + file;
        }
    }
}
