/*
 * Fetches a list of runtime installers from a web API and shows it in a grid with each item's
 * installed and downloaded state. It also lets the user download an installer, verify it and
 * launch it. The constructor sets the API base, the download folder and the HTTP client, builds
 * the UI, then refreshes at once and again every 30 seconds. RefreshDataAsync replaces _runtimes,
 * marks installed items from the uninstall registry keys, resets stale download flags and rebuilds
 * the grid. Each grid row stores its item's Id in Tag so the click handler can find the
 * RuntimeItem, and DownloadFileAsync checks hashes before saving the file to LocalFilePath.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Linq;
using Microsoft.Win32;

namespace GameRuntimeDownloader
{
    public class MainForm : Form
    {
        // ---- 控件 ----
        private DataGridView _grid;
        private Label _statusLabel;
        private Label _lastRefreshLabel;
        /// <summary>
        /// The items shown in the grid, replaced on each successful refresh; their IsInstalled and
        /// DownloadStatus are changed by the scan, download and grid code.
        /// </summary>
        private List<RuntimeItem> _runtimes = new List<RuntimeItem>();
        private Timer _refreshTimer;
        private HttpClient _httpClient;
        private string _apiBaseUrl;
        private string _downloadDir;
        /// <summary>
        /// Set while a refresh is in progress so a timer tick during an awaited request returns at
        /// once instead of starting a second refresh.
        /// </summary>
        private bool _isLoading;
        private Label _osArchLabel;

        // ---- 构造 ----
        public MainForm()
        {
            // The app.config value wins over the embedded default; trailing slashes are trimmed so
            // that appending "/api/runtime/list" to a base ending in "/" yields a single slash.
            _apiBaseUrl = (ConfigurationManager.AppSettings["ApiBaseUrl"] ?? EmbeddedConfig.ApiBaseUrl).TrimEnd('/');
            _downloadDir = Path.Combine(Application.StartupPath, "GameRuntimeDownloads");
            // CreateDirectory does nothing when the folder already exists, so this is harmless on
            // every start.
            Directory.CreateDirectory(_downloadDir);
            // Process-wide setting applied before any request is sent.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // One client shared by list refreshes and downloads; it is disposed both on
            // FormClosing and in Dispose.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

            // Must run before the timer and first refresh, because RefreshDataAsync writes to
            // _statusLabel and _grid.
            InitializeComponent();

            // 30000 ms is the 30 seconds promised in the connection-failure status text.
            _refreshTimer = new Timer { Interval = 30000 };
            _refreshTimer.Tick += async (s, e) => await RefreshDataAsync();
            _refreshTimer.Start();

            // The first load is fire-and-forget; RefreshDataAsync catches every exception itself,
            // so discarding the task loses no error.
            _ = RefreshDataAsync();
        }

        /// <summary>
        /// Builds a one-column, three-row table: a fixed 42 px notice row, the grid filling the
        /// remaining height, and a 30 px status bar.
        /// </summary>
        private void InitializeComponent()
        {
            // ---- 窗体 ----
            Text = "游戏运行库下载器";
            Size = new Size(1280, 780);
            MinimumSize = new Size(1000, 600);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei UI", 9f);
            BackColor = Color.White;
            FormClosing += (s, e) => { _httpClient.Dispose(); };

            // ---- 主布局 ----
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(12, 10, 12, 8)
            };

            // 提示栏
            var noticePanel = new Panel
            {
                Dock = DockStyle.Fill,
                Height = 40,
                BackColor = Color.FromArgb(255, 252, 235)
            };
            noticePanel.Controls.Add(new Label
            {
                Text = "ℹ",
                Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold),
                ForeColor = Color.FromArgb(180, 130, 0),
                Location = new Point(10, 8),
                AutoSize = true
            });
            noticePanel.Controls.Add(new Label
            {
                Text = "仅供参考：安装状态通过系统注册表检测，部分运行库可能检测不到。如您已安装但显示「未安装」，请忽略。",
                Location = new Point(32, 10),
                AutoSize = true,
                ForeColor = Color.FromArgb(160, 110, 0),
                MaximumSize = new Size(1000, 30)
            });

            // 网格
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = true,
                ReadOnly = true,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BorderStyle = BorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                ColumnHeadersHeight = 36,
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(245, 245, 245),
                    Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(80, 80, 80),
                    Alignment = DataGridViewContentAlignment.MiddleCenter
                },
                RowTemplate = new DataGridViewRow { Height = 32 },
                AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(249, 249, 249)
                },
            };
            _grid.CellClick += Grid_CellClick;

            // 底栏
            string osArch = Environment.Is64BitOperatingSystem
                ? (RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "ARM64" : "x64") : "x86";
            var bottomPanel = new Panel { Dock = DockStyle.Fill, Height = 28 };
            _statusLabel = new Label
            {
                Text = "准备就绪",
                AutoSize = true,
                Location = new Point(0, 5),
                ForeColor = Color.Gray
            };
            _osArchLabel = new Label
            {
                Text = "本机系统: " + osArch,
                AutoSize = true,
                Location = new Point(250, 5),
                ForeColor = Color.FromArgb(24, 144, 255)
            };
            _lastRefreshLabel = new Label
            {
                Text = "",
                AutoSize = true,
                Location = new Point(450, 5),
                ForeColor = Color.FromArgb(160, 160, 160)
            };
            bottomPanel.Controls.Add(_statusLabel);
            bottomPanel.Controls.Add(_osArchLabel);
            bottomPanel.Controls.Add(_lastRefreshLabel);

            panel.Controls.Add(noticePanel, 0, 0); panel.Controls.Add(_grid, 0, 1); panel.Controls.Add(bottomPanel, 0, 2);
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));

            Controls.Add(panel);

            SetupGridColumns();
        }

        // ---- 网格列 ----
        private void SetupGridColumns()
        {
            // Column Names are used by RefreshGrid and Grid_CellClick to reach cells, and the
            // order of the first six columns must match the positional values in Rows.Add.
            // FillWeights share the width left after the two 65 px button columns; for example,
            // Name gets 16 of the total weight of 75.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Category", HeaderText = "分类", FillWeight = 7f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "名称", FillWeight = 16f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Version", HeaderText = "版本", FillWeight = 7f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Architecture", HeaderText = "架构", FillWeight = 7f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "FileSize", HeaderText = "大小", FillWeight = 7f, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = "安装状态", FillWeight = 9f, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter } });
            // AutoSizeMode None keeps this button column at its fixed Width even though the grid
            // uses Fill sizing.
            _grid.Columns.Add(new DataGridViewButtonColumn
            {
                Name = "DownloadBtn", HeaderText = "下载", Width = 65,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(24, 144, 255), ForeColor = Color.White,
                    SelectionBackColor = Color.FromArgb(24, 144, 255), SelectionForeColor = Color.White
                }
            });
            _grid.Columns.Add(new DataGridViewButtonColumn
            {
                Name = "InstallBtn", HeaderText = "安装", Width = 65,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(160, 160, 160), ForeColor = Color.White,
                    SelectionBackColor = Color.FromArgb(160, 160, 160), SelectionForeColor = Color.White
                }
            });
            // Description comes after the buttons, so Rows.Add does not fill it and RefreshGrid
            // sets it by name; wrapping pairs with user-resizable rows for long text.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Description", HeaderText = "说明", FillWeight = 22f, DefaultCellStyle = { ForeColor = Color.FromArgb(100, 100, 100), WrapMode = DataGridViewTriState.True } });
        }

        // ---- 数据加载 ----
        private async Task RefreshDataAsync()
        {
            // Re-entrancy guard against overlapping timer ticks and the initial call.
            if (_isLoading) return;
            _isLoading = true;
            _statusLabel.Text = "正在刷新...";

            try
            {
                // Expects a JSON object whose "data" member is an array of runtime objects.
                string json = await _httpClient.GetStringAsync($"{_apiBaseUrl}/api/runtime/list");
                var serializer = new JavaScriptSerializer();
                // JavaScriptSerializer turns JSON objects into Dictionary<string, object> and
                // arrays into ArrayList, which is why the check below tests for ArrayList.
                var dict = serializer.Deserialize<Dictionary<string, object>>(json);

                // When "data" is missing or not an array, _runtimes keeps its previous contents,
                // but the scan and grid rebuild still run.
                if (dict != null && dict.TryGetValue("data", out var dataObj) && dataObj is System.Collections.ArrayList arrayList)
                {
                    // A missing key makes the indexer throw, and the catch then leaves the old
                    // list in place; a value that is not a string becomes "". The last Select
                    // keeps the old object for any Id that is still Downloading, so
                    // DownloadFileAsync goes on updating an item that remains in the list.
                    _runtimes = arrayList.Cast<Dictionary<string, object>>().Select(r => new RuntimeItem
                    {
                        Id = Convert.ToInt32(r["id"]),
                        Name = r["name"] as string ?? "",
                        Version = r["version"] as string ?? "",
                        Company = r["company"] as string ?? "",
                        Architecture = r["architecture"] as string ?? "",
                        Category = r["category"] as string ?? "",
                        FileName = r["fileName"] as string ?? "",
                        FileUrl = r["fileUrl"] as string ?? "",
                        FileSize = Convert.ToInt64(r["fileSize"] ?? 0L),
                        Md5 = r["md5"] as string ?? "",
                        Sha1 = r["sha1"] as string ?? "",
                        RegistryKey = r["registryKey"] as string ?? "",
                        Description = r["description"] as string ?? ""
                    }).Select(n => _runtimes.FirstOrDefault(o => o.Id == n.Id && o.DownloadStatus == DownloadStatus.Downloading) ?? n).ToList();
                }

                // The registry walk runs on the thread pool to keep the UI responsive; it is
                // awaited so the grid below sees the new IsInstalled flags.
                await Task.Run(() => ScanRegistry());
                CheckDownloadedFiles();
                RefreshGrid();
                _lastRefreshLabel.Text = $"上次刷新: {DateTime.Now:HH:mm:ss}";
                _statusLabel.Text = $"共 {_runtimes.Count} 个运行库";
            }
            catch (Exception ex)
            {
                // Nothing else is needed for the retry, because the timer keeps ticking after a
                // failure.
                _statusLabel.Text = "连接失败，30秒后重试";
                _lastRefreshLabel.Text = $"错误: {ex.Message}";
            }
            finally
            {
                // Releases the guard on both success and failure so the next tick can refresh.
                _isLoading = false;
            }
        }

        // ---- 注册表扫描 ----
        private void ScanRegistry()
        {
            // Clears every flag first, so an item uninstalled since the last scan is no longer
            // shown as installed.
            foreach (var r in _runtimes) r.IsInstalled = false;
            // Scans both the native and the WOW6432Node uninstall lists, because 32-bit and 64-bit
            // installers register in different places.
            ScanRegistrySubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
            ScanRegistrySubKey("SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
        }

        /// <summary>
        /// An item counts as installed when its RegistryKey occurs, ignoring case, anywhere in an
        /// entry's DisplayName. For example, a key "Visual C++ 2015" matches any DisplayName
        /// containing that text; an empty RegistryKey never matches, and one entry can mark several
        /// items.
        /// </summary>
        private void ScanRegistrySubKey(string parentPath)
        {
            using (var parentKey = Registry.LocalMachine.OpenSubKey(parentPath))
            {
                // OpenSubKey returns null for a missing path, and that path is then skipped.
                if (parentKey == null) return;
                foreach (string subKeyName in parentKey.GetSubKeyNames())
                {
                    using (var subKey = parentKey.OpenSubKey(subKeyName))
                    {
                        // A subkey can disappear between listing and opening.
                        if (subKey == null) continue;
                        var displayName = subKey.GetValue("DisplayName") as string;
                        if (string.IsNullOrEmpty(displayName)) continue;
                        foreach (var r in _runtimes)
                        {
                            if (!string.IsNullOrEmpty(r.RegistryKey) &&
                                displayName.IndexOf(r.RegistryKey, StringComparison.OrdinalIgnoreCase) >= 0)
                            { r.IsInstalled = true; }
                        }
                    }
                }
            }
        }

        // ---- 文件状态 ----
        private void CheckDownloadedFiles()
        {
            foreach (var r in _runtimes)
            {
                // Only demotes Downloaded items whose file is gone; RefreshGrid later promotes
                // items to Downloaded when their file exists.
                if (r.DownloadStatus == DownloadStatus.Downloaded && !File.Exists(r.LocalFilePath))
                    r.DownloadStatus = DownloadStatus.None;
            }
        }

        // ---- 刷新界面 ----
        private void RefreshGrid()
        {
            _grid.SuspendLayout();
            _grid.Rows.Clear();
            foreach (var r in _runtimes)
            {
                // Values map by position to the first six columns; a check mark is put before the
                // category when the architecture suits this machine.
                int rowIdx = _grid.Rows.Add(
                    (IsArchitectureCompatible(r.Architecture) ? "✓ " : "  ") + r.Category,
                    r.Name,
                    r.Version,
                    r.Architecture,
                    FormatSize(r.FileSize),
                    r.IsInstalled ? "✓ 已安装" : "未安装"
                );
                _grid.Rows[rowIdx].Cells["Description"].Value = r.Description ?? "";

                // 安装状态文字颜色
                var statusCell = _grid.Rows[rowIdx].Cells["Status"];
                // Green bold text for installed and red bold for not installed; only the colour
                // differs.
                if (r.IsInstalled)
                {
                    statusCell.Style.ForeColor = Color.FromArgb(82, 196, 26);
                    statusCell.Style.Font = new Font(Font, FontStyle.Bold);
                }
                else
                {
                    statusCell.Style.ForeColor = Color.FromArgb(245, 108, 108);
                    statusCell.Style.Font = new Font(Font, FontStyle.Bold);
                }

                // 架构单元格颜色
                var archCell = _grid.Rows[rowIdx].Cells["Architecture"];
                // Incompatible architectures are greyed and struck through; compatible ones
                // instead turn the Category text green.
                if (!IsArchitectureCompatible(r.Architecture))
                {
                    archCell.Style.ForeColor = Color.FromArgb(180, 180, 180);
                    archCell.Style.Font = new Font(Font, FontStyle.Strikeout);
                    archCell.ToolTipText = "该架构与当前系统不兼容";
                }
                else
                {
                    _grid.Rows[rowIdx].Cells["Category"].Style.ForeColor = Color.FromArgb(82, 196, 26);
                    // "x86/x64" 兼容的架构用绿色文字
                    if (r.Architecture == "x86/x64")
                    {
                        archCell.Style.ForeColor = Color.FromArgb(82, 196, 26);
                        archCell.ToolTipText = "兼容当前系统 (x86/x64)";
                    }
                }

                // 按钮（显式设颜色，避免 DataGridView 单元格继承行样式时变灰）
                _grid.Rows[rowIdx].Tag = r.Id;
                var downloadCell = _grid.Rows[rowIdx].Cells["DownloadBtn"];
                var installCell = _grid.Rows[rowIdx].Cells["InstallBtn"];

                // File presence, not the stored status, decides the button states, so a file left
                // from an earlier run shows as downloaded and enables Install.
                bool fileExists = File.Exists(r.LocalFilePath);
                // Downloading takes precedence even when a file with that name already exists.
                if (r.DownloadStatus == DownloadStatus.Downloading)
                {
                    downloadCell.Value = "下载中...";
                    downloadCell.Style.BackColor = Color.FromArgb(180, 180, 180);
                    downloadCell.Style.ForeColor = Color.White;
                    downloadCell.Style.SelectionBackColor = Color.FromArgb(180, 180, 180);
                }
                else if (fileExists)
                {
                    r.DownloadStatus = DownloadStatus.Downloaded;
                    downloadCell.Value = "已下载";
                    downloadCell.Style.BackColor = Color.FromArgb(82, 196, 26);
                    downloadCell.Style.ForeColor = Color.White;
                    downloadCell.Style.SelectionBackColor = Color.FromArgb(82, 196, 26);
                }
                else
                {
                    r.DownloadStatus = DownloadStatus.None;
                    downloadCell.Value = "下载";
                    downloadCell.Style.BackColor = Color.FromArgb(24, 144, 255);
                    downloadCell.Style.ForeColor = Color.White;
                    downloadCell.Style.SelectionBackColor = Color.FromArgb(24, 144, 255);
                }

                // The Install button is only styled here and is never disabled; the click handler
                // checks again whether the file exists.
                if (fileExists)
                {
                    installCell.Value = "安装";
                    installCell.Style.BackColor = Color.FromArgb(24, 144, 255);
                    installCell.Style.ForeColor = Color.White;
                    installCell.Style.SelectionBackColor = Color.FromArgb(24, 144, 255);
                }
                else
                {
                    installCell.Value = "安装";
                    installCell.Style.BackColor = Color.FromArgb(200, 200, 200);
                    installCell.Style.ForeColor = Color.FromArgb(150, 150, 150);
                    installCell.Style.SelectionBackColor = Color.FromArgb(200, 200, 200);
                }
            }
            _grid.ResumeLayout();
        }

        // ---- 按钮事件 ----
        private void Grid_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // A header click reports RowIndex -1.
            if (e.RowIndex < 0) return;
            // Rows are found through the Id in Tag rather than the row index, because the grid is
            // rebuilt on every refresh.
            if (!(_grid.Rows[e.RowIndex].Tag is int id)) return;
            var runtime = _runtimes.FirstOrDefault(r => r.Id == id);
            if (runtime == null) return;

            string columnName = _grid.Columns[e.ColumnIndex].Name;
            if (columnName == "DownloadBtn" || columnName == "InstallBtn")
            {
                // 架构提醒：选择与系统不推荐版本给予提示
                if (NeedsArchitecturePrompt(runtime.Architecture))
                {
                    string sysBit = Environment.Is64BitOperatingSystem ? "64位" : "32位";
                    var result = MessageBox.Show(
                        $"我们检测到您的电脑是 {sysBit} 系统，\n您确定要{(columnName == "DownloadBtn" ? "下载" : "安装")} {runtime.Architecture} 架构的「{runtime.Name}」吗？\n\n（如有误可忽略该提醒）",
                        "架构提示", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    // Closing the dialog or answering No cancels both download and install.
                    if (result != DialogResult.Yes) return;
                }

                if (columnName == "DownloadBtn")
                {
                    // A click while a download is in progress does nothing.
                    if (runtime.DownloadStatus == DownloadStatus.Downloaded)
                        MessageBox.Show("已下载完成，如需重新下载请删除文件后重试。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    else if (runtime.DownloadStatus != DownloadStatus.Downloading)
                        _ = DownloadFileAsync(runtime);
                }
                else if (columnName == "InstallBtn")
                {
                    if (File.Exists(runtime.LocalFilePath))
                    {
                        // UseShellExecute opens the file through the shell, so an .msi or other
                        // non-exe installer starts through its file association.
                        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(runtime.LocalFilePath) { UseShellExecute = true }); }
                        catch (System.ComponentModel.Win32Exception ex) { MessageBox.Show($"安装程序启动失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                    }
                    else
                        MessageBox.Show("安装文件不存在，请先下载。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        // ---- 下载 ----
        private async Task DownloadFileAsync(RuntimeItem runtime)
        {
            // The status is set and the grid redrawn before the first await, so the button shows
            // "下载中..." and further clicks are ignored.
            runtime.DownloadStatus = DownloadStatus.Downloading;
            RefreshGrid();
            _statusLabel.Text = $"正在下载 {runtime.FileName} ...";

            // FileUrl is appended directly to the trimmed base, so it has to be a server-relative
            // path.
            string fileUrl = $"{_apiBaseUrl}{runtime.FileUrl}";
            try
            {
                byte[] data;
                // Only the headers are awaited first; the whole body is then read into memory.
                using (var response = await _httpClient.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead))
                    data = await response.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync();
                // The hash is checked before anything is written, so a mismatched file never
                // reaches disk and Install stays greyed.
                if (!MatchesExpectedHash(data, runtime))
                    throw new InvalidDataException("文件校验失败，哈希值与服务器提供的不一致");
                File.WriteAllBytes(runtime.LocalFilePath, data);
                runtime.DownloadStatus = DownloadStatus.Downloaded;
                _statusLabel.Text = $"下载完成: {runtime.FileName}";
            }
            catch (Exception ex)
            {
                // Resets to None so the Download button becomes clickable again.
                runtime.DownloadStatus = DownloadStatus.None;
                _statusLabel.Text = "下载失败";
                MessageBox.Show($"下载失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Redraws after both success and failure.
            RefreshGrid();
        }

        // ---- 工具 ----
        private static string SanitizeFileName(string name)
        {
            // Each character that is invalid in a file name becomes '_', for example "a:b.exe"
            // becomes "a_b.exe".
            var invalid = Path.GetInvalidFileNameChars();
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// Each non-blank expected hash must match, SHA-1 first and then MD5; blank hashes are
        /// skipped, so an item with neither passes.
        /// </summary>
        private static bool MatchesExpectedHash(byte[] data, RuntimeItem runtime)
        {
            if (!string.IsNullOrWhiteSpace(runtime.Sha1))
            {
                using (var sha1 = SHA1.Create())
                {
                    if (!string.Equals(ToHex(sha1.ComputeHash(data)), runtime.Sha1.Trim(), StringComparison.OrdinalIgnoreCase))
                        return false;
                }
            }
            if (!string.IsNullOrWhiteSpace(runtime.Md5))
            {
                using (var md5 = MD5.Create())
                {
                    if (!string.Equals(ToHex(md5.ComputeHash(data)), runtime.Md5.Trim(), StringComparison.OrdinalIgnoreCase))
                        return false;
                }
            }
            return true;
        }

        private static string ToHex(byte[] hash)
        {
            // BitConverter gives "AB-CD-…"; removing the dashes gives uppercase hex, which is
            // compared ignoring case.
            return BitConverter.ToString(hash).Replace("-", "");
        }

        /// <summary>
        /// On x64 Windows, "x86" and "x64" return true and "ARM64" returns false; on ARM64 all
        /// three are true. Unknown or empty strings count as compatible.
        /// </summary>
        private static bool IsArchitectureCompatible(string arch)
        {
            bool is64 = Environment.Is64BitOperatingSystem;
            bool isArm = RuntimeInformation.OSArchitecture == Architecture.Arm64;

            if (arch == "x86/x64" || arch == "x86")
                return true;
            if (arch == "x64")
                return is64 || isArm;
            if (arch == "ARM64")
                return isArm;
            return true;
        }

        /// <summary>
        /// 判断所选架构是否与系统架构不匹配，需要给予提醒
        /// </summary>
        private static bool NeedsArchitecturePrompt(string arch)
        {
            // Empty and "x86/x64" values never prompt; otherwise an ARM OS prompts for anything
            // but "ARM64", an x64 OS only for "x86", and a 32-bit OS for anything but "x86".
            if (string.IsNullOrEmpty(arch) || arch == "x86/x64")
                return false; // 兼容架构，不提示

            bool is64OS = Environment.Is64BitOperatingSystem;
            bool isArmOS = RuntimeInformation.OSArchitecture == Architecture.Arm64;

            if (isArmOS)
                return arch != "ARM64"; // ARM 系统选了非 ARM64 就提示
            if (is64OS)
                return arch == "x86"; // x64 系统选了 x86 才提示（轻度提醒）
            else
                return arch != "x86"; // x86 系统选了非 x86 就提示
        }

        /// <summary>
        /// Thresholds are powers of 1024; for example, 1536 bytes gives "1.5 KB" and 5242880 gives
        /// "5.0 MB".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1048576) return $"{bytes / 1024.0:F1} KB";
            if (bytes < 1073741824) return $"{bytes / 1048576.0:F1} MB";
            return $"{bytes / 1073741824.0:F1} GB";
        }

        /// <summary>
        /// Disposes the refresh timer and the shared HTTP client along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _refreshTimer?.Dispose();
                _httpClient?.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    // ---- 数据模型 ----
    internal enum DownloadStatus { None, Downloading, Downloaded }

    /// <summary>
    /// Holds the fields parsed from the API plus two local state values, IsInstalled and
    /// DownloadStatus, that are set by the registry scan and the download code.
    /// </summary>
    internal class RuntimeItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Company { get; set; }
        public string Architecture { get; set; }
        public string Category { get; set; }
        public string FileName { get; set; }
        public string FileUrl { get; set; }
        public long FileSize { get; set; }
        public string Md5 { get; set; }
        public string Sha1 { get; set; }
        public string RegistryKey { get; set; }
        public string Description { get; set; }
        public bool IsInstalled { get; set; }
        public DownloadStatus DownloadStatus { get; set; }

        /// <summary>
        /// Recomputed on every access from FileName, with invalid file-name characters replaced.
        /// </summary>
        public string LocalFilePath
        {
            get
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                return Path.Combine(baseDir, "GameRuntimeDownloads", SanitizeFileName(FileName));
            }
        }

        private static string SanitizeFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
    }

    /// <summary>
    /// Default API base, used when app.config has no ApiBaseUrl setting.
    /// </summary>
    internal static class EmbeddedConfig
    {
        internal const string ApiBaseUrl = "https://www.runtime-host.example";
    }
}
