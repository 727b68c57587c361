/*
 * Runs a real MainForm against the local stub host and reaches its private fields and methods by
 * reflection. The constructor gives each test an empty download folder, starts the host at the
 * ApiBaseUrl app setting and only then builds the form. Dispose closes both and removes the
 * Uninstall keys that the tests or the stub installer create. Work inside the form completes only
 * while this thread pumps messages, so Pump spins the message loop until a condition holds.
 * Refresh waits for any load already running to finish before it starts its own.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using GameRuntimeDownloader.Stubs;
using Microsoft.Win32;
using Xunit;

namespace GameRuntimeDownloader.Tests
{
    // Each job through the MainForm that Program creates, against the stand-in runtime host and installer.
    public class MainFormTests : IDisposable
    {
        private const string UninstallPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";
        private const string TestKeyName = "GameRuntimeDownloader.Tests";
        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string DownloadDir = Path.Combine(BaseDir, "GameRuntimeDownloads");
        /// <summary>
        /// Read from the same catalog.json that the host serves, so row i of the grid is expected
        /// to show catalog entry i.
        /// </summary>
        private readonly List<Dictionary<string, object>> _catalog =
            new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(Path.Combine(BaseDir, "catalog.json")));
        /// <summary>
        /// The host serves these bytes for every file, so sizes and downloaded contents are checked
        /// against them.
        /// </summary>
        private readonly byte[] _installer = File.ReadAllBytes(Path.Combine(BaseDir, "Installer.exe"));
        private readonly HttpListener _host;
        private readonly MainForm _form;

        public MainFormTests()
        {
            if (Directory.Exists(DownloadDir)) Directory.Delete(DownloadDir, true);
            Directory.CreateDirectory(DownloadDir); // MainForm makes it beside the entry program, here the test host
            _host = RuntimeHost.Start(ConfigurationManager.AppSettings["ApiBaseUrl"]);
            _form = new MainForm();
        }

        public void Dispose()
        {
            _form.Dispose();
            _host.Close();
            // Passing false makes a missing key no error; the second key is the one the stub
            // installer writes under its own file name.
            Registry.LocalMachine.DeleteSubKeyTree(UninstallPath + TestKeyName, false);
            Registry.LocalMachine.DeleteSubKeyTree(UninstallPath + Path.GetFileNameWithoutExtension(UniversalFile), false);
        }

        private DataGridView Grid => (DataGridView)Member("_grid");
        private string StatusText => ((Label)Member("_statusLabel")).Text;
        /// <summary>
        /// The first catalog entry with architecture x86/x64. That value is the one RuleTests shows
        /// as compatible and needing no architecture prompt. If no entry has it, the index is -1
        /// and UniversalFile throws.
        /// </summary>
        private int UniversalRow => _catalog.FindIndex(r => (string)r["architecture"] == "x86/x64");
        private string UniversalFile => Path.Combine(DownloadDir, (string)_catalog[UniversalRow]["fileName"]);
        private object Cell(int row, string column) => Grid.Rows[row].Cells[column].Value;

        /// <summary>
        /// A field is read if one has that name; otherwise the method is invoked with args. A name
        /// that is neither makes GetMethod return null, so Invoke throws.
        /// </summary>
        private object Member(string name, params object[] args)
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            var field = typeof(MainForm).GetField(name, flags);
            return field != null ? field.GetValue(_form) : typeof(MainForm).GetMethod(name, flags).Invoke(_form, args);
        }

        /// <summary>
        /// Checks every 10 ms and pumps messages between checks, with a default of 15 seconds. The
        /// final assert tests done again, so a condition met exactly at the deadline still passes.
        /// </summary>
        private static void Pump(Func<bool> done, int seconds = 15)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < deadline) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(done(), "timed out");
        }

        private void Refresh()
        {
            Pump(() => !(bool)Member("_isLoading"));
            var task = (Task)Member("RefreshDataAsync");
            // The returned task completes only while the message queue is being pumped.
            Pump(() => task.IsCompleted);
        }

        private void Click(int row, string column)
        {
            // Calls the handler directly with the column's index, so no real mouse click reaches
            // the grid.
            Member("Grid_CellClick", Grid, new DataGridViewCellEventArgs(Grid.Columns[column].Index, row));
        }

        // Clicks a cell and closes the message box that the click shows; returns its caption.
        private string ClickClosingMessageBox(int row, string column)
        {
            string caption = null;
            // A Forms timer ticks on this thread while the modal box runs its own message loop
            // inside Click. It closes any open form other than _form. If no box appears, the
            // caption stays null.
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != _form);
                    if (box != null) { caption = box.Text; box.Close(); }
                };
                timer.Start();
                Click(row, column);
            }
            return caption;
        }

        [Fact]
        public void RefreshListsEveryCatalogRuntime()
        {
            Refresh();
            Assert.Equal(_catalog.Count, Grid.Rows.Count);
            for (int i = 0; i < _catalog.Count; i++)
            {
                Assert.Equal(_catalog[i]["name"], Cell(i, "Name"));
                Assert.Equal(_catalog[i]["version"], Cell(i, "Version"));
                // For example, a 2048-byte installer gives "2.0 KB". The expected text uses the
                // current culture's decimal separator.
                Assert.Equal($"{_installer.Length / 1024.0:F1} KB", Cell(i, "FileSize"));
            }
            Assert.Equal($"共 {_catalog.Count} 个运行库", StatusText);

            // Stop rather than Close leaves the listener for Dispose to close, while new requests
            // fail.
            _host.Stop();
            Refresh();
            Assert.Equal("连接失败，30秒后重试", StatusText);
        }

        [Fact]
        public void RegistryDisplayNameMarksItsRuntimeInstalled()
        {
            // This DisplayName only contains entry 1's registryKey, yet the test expects row 1
            // alone to show as installed. It needs at least two catalog entries and rights to
            // write HKLM.
            using (var key = Registry.LocalMachine.CreateSubKey(UninstallPath + TestKeyName))
                key.SetValue("DisplayName", $"Microsoft {_catalog[1]["registryKey"]} - 14.38");
            Refresh();
            for (int i = 0; i < _catalog.Count; i++)
                Assert.Equal(i == 1 ? "✓ 已安装" : "未安装", Cell(i, "Status"));
        }

        [Fact]
        public void DownloadButtonSavesTheServedFile()
        {
            Refresh();
            Click(UniversalRow, "DownloadBtn");
            Pump(() => (string)Cell(UniversalRow, "DownloadBtn") == "已下载");
            Assert.Equal(_installer, File.ReadAllBytes(UniversalFile));
        }

        [Fact]
        public void InstallButtonRunsTheDownloadedInstaller()
        {
            // The file is placed directly, so the Install button finds it without a download step.
            File.WriteAllBytes(UniversalFile, _installer);
            Refresh();
            Click(UniversalRow, "InstallBtn");
            // The installer runs separately, so each poll refreshes again until its registry entry
            // shows; this allows 30 seconds.
            Pump(() => { Refresh(); return (string)Cell(UniversalRow, "Status") == "✓ 已安装"; }, 30);

            // The test expects the form to report the failed install in a message box captioned
            // 错误.
            File.WriteAllText(UniversalFile, "not an installer");
            Assert.Equal("错误", ClickClosingMessageBox(UniversalRow, "InstallBtn"));
        }
    }
}
