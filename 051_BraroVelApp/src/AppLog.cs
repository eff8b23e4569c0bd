/*
 * Appends each line with a timestamp to app.log in the shared data folder, creating the folder
 * first, and silently ignores any failure while writing.
 */
using System;
using System.IO;

namespace BraroVel.App;

public static class AppLog
{
    public static void Write(string line)
    {
        try
        {
            Directory.CreateDirectory(Services.AppPaths.SharedData);
            File.AppendAllText(Path.Combine(Services.AppPaths.SharedData, "app.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine);
        }
        catch
        {
        }
    }
}
