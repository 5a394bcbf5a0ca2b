using System;
using System.IO;
using System.Reflection;

namespace ProcessHelpers
{
    class ThisProcess
    {
        // see
        // https://stackoverflow.com/questions/283417/getting-the-path-of-the-executable-that-started-the-current-app-domain
        public static string FileName()
        {
            // Handle at the start of the app (e.g. Program.Main)
            var defaultAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly(); 

            if (defaultAssembly.CodeBase.StartsWith("http://"))
                throw new IOException("Deployed from URL");

            if (File.Exists(defaultAssembly.Location))
            {
                return defaultAssembly.Location;
            }

            // BaseDirectory normally ends with a separator, which is why the friendly name is
            // appended directly.
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + AppDomain.CurrentDomain.FriendlyName))
            {
                return AppDomain.CurrentDomain.BaseDirectory + AppDomain.CurrentDomain.FriendlyName;
            }
            if (File.Exists(Assembly.GetExecutingAssembly().Location))
            {
                return Assembly.GetExecutingAssembly().Location;
            }

            throw new IOException("Assembly not found");
        }
    }
}
