// Stand-in for a runtime's installer (VC++, DirectX, ...): it installs nothing, but records itself
// in the registry's Uninstall keys as a real installer does, under the name of its own file.
using System;
using System.IO;
using Microsoft.Win32;

namespace GameRuntimeDownloader.Stubs
{
    internal static class Installer
    {
        static void Main()
        {
            string name = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
            using (var key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + name))
                key.SetValue("DisplayName", name);
            Console.WriteLine("已安装: " + name);
        }
    }
}
