using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BraroVel.App.Services;
using ETABS.Core.Services;
using Host.Tests;

namespace BraroVel.Tests
{
    /// <summary>brarovel's start for a test: its own data folder, the Iranian profile, the built plug-ins and hosts.</summary>
    static class App
    {
        static bool _started;

        public static void Init()
        {
            if (_started) return;
            _started = true;
            // LocalAppData (licence, settings, projects) in a folder of this run.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp("data"));
            CodeProfile.Activate("IR");
            AppBrand.PluginsFolderOverride = Path.Combine(HostRun.HostDir, "Plugins");
            AppBrand.PluginHostName = Path.Combine(HostRun.HostDir, "ETABS.PluginHost.exe");
            Environment.SetEnvironmentVariable("ETABS_EXE", Path.Combine(HostRun.HostDir, "ETABSv1.dll"));
        }

        public static string Temp(string name = "work")
        {
            var dir = Path.Combine(Path.GetTempPath(), "brarovel-tests", Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>An address on this machine with a port nothing listens on.</summary>
        public static string FreeUrl()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return "http://127.0.0.1:" + port + "/";
        }
    }
}
