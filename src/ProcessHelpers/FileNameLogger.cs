/*
 * Builds the log file path from the running executable: same folder, same base name, extension
 * .log, e.g. Tool.exe gives that folder plus \Tool.log.
 */
using System;

namespace ProcessHelpers
{
    static class FileNameLogger
    {
        public static string Get()
        {
            String thisProcessFileName = ThisProcess.FileName();
            String path = System.IO.Path.GetDirectoryName(thisProcessFileName);
            String file = System.IO.Path.GetFileNameWithoutExtension(thisProcessFileName) + ".log";

            return path + "\\" + file;
        }
    }
}
