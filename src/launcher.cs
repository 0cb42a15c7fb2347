/*
 * Starts a local map service through a Node runtime, either the copy under runtime\node.exe or a
 * node.exe found on PATH, after making sure a usable runtime exists and the licence is active.
 * Main compares the bundled runtime's PE machine type with the system architecture. If no usable
 * Node remains, it prints repair guidance and exits. It then queries lib\license.js through
 * RunNode, which adds an --out file and parses key=value lines from it. When the status is not
 * "activated", or --register is given, ActivationForm shows the request code and sends the entered
 * code back through the same RunNode path. Only then is tools\launch.js run and waited on, with a
 * second --doctor run if it exits non-zero.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;

/// <summary>
/// Static helpers plus Main. The only shared state is _nodeNote, which NodeExe fills. Main returns
/// 2 for a missing launch.js, 3 when the service cannot be started, 4 when activation is declined,
/// 5 for an incompatible bundled runtime with no Node on PATH and 6 when there is no runtime at
/// all. Otherwise it returns the service's own exit code.
/// </summary>
class Launcher {
    const string COMPANY = "rennedor";

    // 黑框窗口（带 exe 图标、可选中复制里面的内容）
    [DllImport("kernel32.dll")] static extern bool AttachConsole(int dwProcessId);
    /// <summary>
    /// Both imports return false on failure. EnsureConsole tries AttachConsole with -1, the
    /// parent-process value, before falling back to AllocConsole.
    /// </summary>
    [DllImport("kernel32.dll")] static extern bool AllocConsole();

    /// <summary>
    /// Gives the program directory without a trailing backslash. Every relative path below, such as
    /// runtime\node.exe or lib\license.js, is resolved from here and not from the current
    /// directory.
    /// </summary>
    internal static string Dir() {
        return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
    }

    // ---------- 程序架构 / Node 架构 ----------
    // node.exe 是 PE 格式：偏移 0x3c 处是 PE 头偏移，PE 头 + 4 字节后是机器类型
    internal static string PeArch(string exe) {
        // Returns "none" for a missing file and "unknown" for a read error, a file that is too
        // short or a bad signature. Four known machine values get a name; any other value comes
        // back as hex, e.g. 0x1234 gives "0x1234".
        try {
            if (!File.Exists(exe)) return "none";
            byte[] hdr = new byte[64];
            // FileShare.ReadWrite lets the header be read even if another process already holds
            // the file open for writing.
            using (FileStream fs = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                if (fs.Read(hdr, 0, 64) < 64) return "unknown";
                if (hdr[0] != 0x4D || hdr[1] != 0x5A) return "unknown"; // 不是 MZ 头
                // The four bytes at 0x3c give the offset of the PE signature. The machine field is
                // the 16-bit value right after the 4-byte signature, hence the 6-byte read and
                // offset 4. An offset past the end makes Read come up short and gives "unknown"; a
                // negative one throws and is caught.
                int pe = BitConverter.ToInt32(hdr, 0x3c);
                fs.Position = pe;
                byte[] peh = new byte[6];
                if (fs.Read(peh, 0, 6) < 6) return "unknown";
                if (peh[0] != 0x50 || peh[1] != 0x45) return "unknown"; // 不是 PE
                int m = BitConverter.ToUInt16(peh, 4);
                if (m == 0x014C) return "x86";
                if (m == 0x8664) return "x64";
                if (m == 0xaa64) return "arm64";
                if (m == 0x0200) return "ia64";
                return "0x" + m.ToString("x");
            }
        } catch { return "unknown"; }
    }

    // 系统真实架构（即便以 32 位进程运行，PROCESSOR_ARCHITEW6432 里仍是宿主架构）
    internal static string SysArch() {
        // PROCESSOR_ARCHITEW6432 is set only for a 32-bit process on a 64-bit system, so reading
        // it first yields the host architecture. Upper-casing lets ArchCompatible compare against
        // "AMD64" and "ARM64".
        string a = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432");
        if (string.IsNullOrEmpty(a)) a = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
        return string.IsNullOrEmpty(a) ? "unknown" : a.ToUpperInvariant();
    }

    // exe 架构是否能在这台系统上运行
    internal static bool ArchCompatible(string pkgArch) {
        // Package names come from PeArch in lower case, while s is upper case. Unreadable
        // architectures pass, so a bad header never blocks start-up. x64 needs an AMD64 or ARM64
        // host, arm64 needs ARM64, and ia64 or hex values are rejected. Example: "x64" on an "X86"
        // system returns false.
        string s = SysArch();
        if (pkgArch == "unknown" || pkgArch == "none") return true; // 读不出来就放行
        if (pkgArch == "x86") return true;                          // x86 能在所有 Windows 上跑
        if (pkgArch == "x64") return s == "AMD64" || s == "ARM64";  // ARM64 可跑 x64
        if (pkgArch == "arm64") return s == "ARM64";
        return false;
    }

    /// <summary>
    /// Stays empty until NodeExe falls back to the system Node; after that it holds the user-facing
    /// explanation.
    /// </summary>
    static string _nodeNote = "";
    internal static string NodeNote() { return _nodeNote; }

    // 在 PATH 里找 exe（node / npx）
    internal static string OnPath(string exe) {
        // Walks the PATH entries in order and returns the first directory that holds exe + ".exe".
        // Spaces and quotes around each entry are stripped. Entries that make Path.Combine throw
        // are skipped. Null means not found or an empty PATH.
        try {
            string path = Environment.GetEnvironmentVariable("PATH");
            if (string.IsNullOrEmpty(path)) return null;
            foreach (string raw in path.Split(';')) {
                if (string.IsNullOrEmpty(raw)) continue;
                try {
                    string p = Path.Combine(raw.Trim().Trim('"'), exe + ".exe");
                    if (File.Exists(p)) return p;
                } catch { }
            }
        } catch { }
        return null;
    }

    /// <summary>
    /// Console text for an incompatible bundled runtime when no node is on PATH. Both architectures
    /// are read fresh so the text shows the real values; lines are joined with CRLF.
    /// </summary>
    internal static string ArchGuide() {
        string self = Path.Combine(Dir(), "runtime\\node.exe");
        string pkg = PeArch(self);
        string[] L = new string[] {
            "",
            "  ┌────────────────────────────────────────────────────────────────┐",
            "  │  运行环境（runtime\\node.exe）和这台电脑的架构不匹配             │",
            "  └────────────────────────────────────────────────────────────────┘",
            "   本软件自带的运行时架构 : " + pkg,
            "   这台电脑的系统架构     : " + SysArch(),
            "",
            "   这不是软件坏了，也不是激活的问题，换掉运行环境就好。三种办法任选：",
            "",
            "   办法 A（最快，不用下载）",
            "     在这台电脑上装一个 64 位 Node.js（nodejs.org 或 npmmirror 的 win-x64 安装包，",
            "     一路「下一步」即可，装完重启一下本软件）。",
            "     装好后如果还是提示，就把安装目录里的 runtime\\node.exe 改名成 node-old.bak，",
            "     本软件会自动改用系统里的 Node 启动。",
            "",
            "   办法 B（覆盖一个文件）",
            "     在任意能上网的电脑上下载 nodejs.org 的 node-v22.x-win-x64.zip，",
            "     解压后只取里面的 node.exe，覆盖到本软件目录的 runtime\\node.exe",
            "     （覆盖前先把原来的 node.exe 改名留底），然后双击本软件。",
            "",
            "   办法 C",
            "     联系 rennedor 要一个「64 位版」安装包，覆盖安装即可，",
            "     激活码不变，不用重新申请。",
            ""
        };
        return string.Join("\r\n", L);
    }

    // 安装包不自带 runtime\node.exe，而且本机没装可用的 Node
    internal static string NoRuntimeGuide() {
        // Console text for when runtime\node.exe is absent and no node is on PATH. Only the system
        // architecture is filled in.
        string[] L = new string[] {
            "",
            "  ┌────────────────────────────────────────────────────────────────┐",
            "  │  这一版安装包不自带运行环境，而这台电脑上还没有 Node.js         │",
            "  └────────────────────────────────────────────────────────────────┘",
            "   这台电脑的系统架构 : " + SysArch(),
            "",
            "   两种办法任选一种（都不用重新申请激活码）：",
            "",
            "   办法 A（推荐，两分钟）在这台电脑装一次 64 位 Node.js",
            "     1) 浏览器打开  https://nodejs.org/en/download",
            "     2) 下载 Windows 的 .msi 安装包（文件名带 win-x64；ARM 电脑选 arm64）",
            "     3) 双击一路「下一步」装完，再双击本软件即可。",
            "",
            "   办法 B 找 rennedor 要「自带运行时版」安装包",
            "     覆盖安装就行，客户机什么都不用装（体积大一些）。同一台电脑申请码不变。",
            "",
            "   另外：安装目录里的「修复运行环境.bat」会做同样的检查并给出提示。",
            ""
        };
        return string.Join("\r\n", L);
    }

    /// <summary>
    /// Chooses the program for every Node launch: the bundled runtime when it is present and
    /// compatible, otherwise the bare name "node", which Process.Start resolves through PATH. Only
    /// the incompatible case logs and sets _nodeNote; a missing bundled file returns "node"
    /// silently.
    /// </summary>
    internal static string NodeExe() {
        string n = Path.Combine(Dir(), "runtime\\node.exe");
        if (!File.Exists(n)) return "node";
        string a = PeArch(n);
        if (ArchCompatible(a)) return n;
        // 架构不匹配：改用系统 Node（避免弹出“此应用无法在你的电脑上运行”）
        Log("自带运行时架构不匹配 arch=" + a + " 系统=" + SysArch() + "，改用系统 node");
        _nodeNote = "自带运行时是 " + a + " 版，这台电脑是 " + SysArch() + "，已自动改用系统里的 Node";
        return "node";
    }

    // ---------- 直接调用授权模块（不再依赖 bat/cmd 的管道解析） ----------
    static string WritableTempDir() {
        // 本软件装在 Program Files（只读），授权结果文件必须写到可写目录
        List<string> cands = new List<string>();
        // Candidates are tried in order, and the first one where a throwaway file can be created
        // and deleted wins. The random name keeps concurrent probes apart. If every probe fails,
        // the temp path is returned without a check.
        cands.Add(Path.Combine(Dir(), "data", "lic"));   // 装包出来的目录可写（开发/解压运行时）
        cands.Add(Path.Combine(Dir(), "data"));
        cands.Add(Path.GetTempPath());
        foreach (string c in cands) {
            if (string.IsNullOrEmpty(c)) continue;
            try {
                Directory.CreateDirectory(c);
                string tf = Path.Combine(c, "w-" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(tf, "x", Encoding.UTF8);
                File.Delete(tf);
                return c;
            } catch { }
        }
        return Path.GetTempPath();
    }

    internal static Dictionary<string, string> RunNode(string args) {
        Dictionary<string, string> d = new Dictionary<string, string>();
        // A new GUID name per call keeps the status, request and activate runs from reading each
        // other's results. The file is deleted in finally whatever happens.
        string outFile = Path.Combine(WritableTempDir(), "gms-lic-" + Guid.NewGuid().ToString("N") + ".txt");
        try {
            // The script gets the caller's arguments plus --out and the quoted file path, and is
            // expected to write key=value lines there.
            ProcessStartInfo psi = new ProcessStartInfo(NodeExe(), args + " --out \"" + outFile + "\"");
            psi.WorkingDirectory = Dir();
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;     // 不弹 CMD 黑窗，全部在本窗口里显示
            using (Process p = Process.Start(psi)) {
                // Blocks until the child exits. When called from the activation dialog, the UI thread
                // waits too, under a busy cursor.
                p.WaitForExit();
                if (File.Exists(outFile)) {
                    // Each line is split at its first '=', so "message=a=b" gives key "message" and
                    // value "a=b". Lines with no '=' or a leading '=' are skipped, and a repeated key
                    // keeps its last value.
                    foreach (string raw in File.ReadAllLines(outFile, Encoding.UTF8)) {
                        string l = raw.Trim();
                        int k = l.IndexOf('=');
                        if (k > 0) d[l.Substring(0, k).Trim()] = l.Substring(k + 1).Trim();
                    }
                }
                // Every returned dictionary has a status. A run that wrote no status line becomes
                // "error", with the exit code and file path in the message.
                if (!d.ContainsKey("status")) {
                    d["status"] = "error";
                    d["message"] = "授权校验没有返回结果（退出码 " + p.ExitCode + "，结果文件 " + outFile + "）";
                }
            }
        } catch (Exception e) {
            // Reached when Process.Start or the file read throws, e.g. when node cannot be found.
            // An architecture hint is added only if the bundled runtime exists and ArchCompatible
            // rejects it.
            d["status"] = "error";
            string msg = "无法运行授权校验：" + e.Message;
            string self = Path.Combine(Dir(), "runtime\\node.exe");
            if (File.Exists(self)) {
                string a = PeArch(self);
                if (!ArchCompatible(a)) msg += "（原因：runtime\\node.exe 是 " + a + " 版，这台电脑是 " + SysArch() + " 架构）";
            }
            d["message"] = msg;
        } finally {
            try { if (File.Exists(outFile)) File.Delete(outFile); } catch { }
        }
        return d;
    }

    /// <summary>
    /// A missing key reads as an empty string, so callers test Length instead of null.
    /// </summary>
    static string Get(Dictionary<string, string> d, string k) {
        return d.ContainsKey(k) ? d[k] : "";
    }

    internal static void Log(string msg) {
        // Each line goes both to launcher-startup.log in the program directory and to
        // gms-launcher.log in the temp directory, as UTF-8 without BOM. A failed write, e.g. to a
        // read-only install folder, is ignored so logging never stops start-up.
        string line = DateTime.Now.ToString("HH:mm:ss") + " " + msg + "\r\n";
        try { File.AppendAllText(Path.Combine(Dir(), "launcher-startup.log"), line, new UTF8Encoding(false)); } catch { }
        try {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "gms-launcher.log"), line, new UTF8Encoding(false));
        } catch { }
    }

    // 保证有一个黑框窗口（双击运行的 exe 必定分配到，复制/粘贴都可用）
    static void EnsureConsole() {
        try {
            // Attaching works when the launcher is started from a command prompt; otherwise a new
            // console is allocated. If both fail, Console is left as it was.
            bool own = AttachConsole(-1);        // 从命令行启动？附加到父窗口
            if (!own) own = AllocConsole();      // 双击运行：自己开一个
            if (!own) return;
            UTF8Encoding u = new UTF8Encoding(false);
            // UTF-8 writers without BOM replace the standard streams. AutoFlush makes each line
            // appear before a blocking step such as Pause or a child process.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), u) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError(), u) { AutoFlush = true });
            Console.Title = "地图软件深圳中衡域本地软件 · rennedor";
        } catch { }
    }

    /// <summary>
    /// ActivationForm and its Clipboard calls run on this thread, which therefore must be STA.
    /// </summary>
    [STAThread]
    static int Main(string[] args) {
        EnsureConsole();
        try { Console.OutputEncoding = Encoding.UTF8; } catch { }
        Log("=== 启动 " + string.Join(" ", args) + " ===");

        // --register or -register forces the activation dialog even when already activated. Every
        // other argument is passed on to launch.js in its original order.
        bool register = false;
        List<string> rest = new List<string>();
        foreach (string a in args) {
            if (a == "--register" || a == "-register") register = true;
            else rest.Add(a);
        }

        // Checked before any Node call, so a missing launch.js returns 2 without running the
        // licence script.
        if (!File.Exists(Path.Combine(Dir(), "tools\\launch.js"))) {
            Console.WriteLine("");
            Console.WriteLine("  [错误] 缺少 tools\\launch.js。");
            Console.WriteLine("  请用「地图软件深圳中衡域本地软件_安装程序」重新安装，不要直接运行压缩包里的文件。");
            Console.WriteLine("");
            Pause();
            return 2;
        }

        // 自带 Node 的架构未必和这台电脑匹配（比如包本身是 x64、但装包机器是 x86，或反过来）
        string selfNode = Path.Combine(Dir(), "runtime\\node.exe");
        // With an incompatible bundled runtime, start-up goes on only if node.exe is on PATH,
        // because NodeExe will then fall back to "node". Otherwise the guide is printed and 5 is
        // returned.
        if (File.Exists(selfNode) && !ArchCompatible(PeArch(selfNode))) {
            Log("运行时架构不匹配：arch=" + PeArch(selfNode) + " 系统=" + SysArch());
            if (OnPath("node") == null) {
                // 本机也没有可用 Node，给出明确的修复办法
                Console.WriteLine(ArchGuide());
                Pause();
                return 5;
            }
            // 本机有系统 Node，放行（NodeExe() 会自动用系统里的，并填好 _nodeNote）
            NodeExe();
            Console.WriteLine("");
            Console.WriteLine("  [提示] " + NodeNote());
            Console.WriteLine("  → 已自动改用系统里的 Node 启动（" + OnPath("node") + "）");
            Console.WriteLine("");
        } else if (!File.Exists(selfNode) && OnPath("node") == null) {
            // 安装包可能是「不自带运行时」的版本，本机也没装
            Log("没有自带运行时，本机也没有 node");
            // Reached only when runtime\node.exe is absent and PATH has no node.exe; returns 6.
            Console.WriteLine(NoRuntimeGuide());
            Pause();
            return 6;
        }

        string licJs = Path.Combine(Dir(), "lib\\license.js");

        // The arguments are the quoted script path and the command "status". Since RunNode always
        // sets a status, "error" here means the script could not run or gave no result.
        Dictionary<string, string> info = RunNode("\"" + licJs + "\" status");
        string status = Get(info, "status");
        Log("授权校验：" + string.Join(",", info.Keys) + " → " + status + " / " + Get(info, "message"));

        // Any status other than exactly "activated", such as "error", "expired" or "invalid",
        // leads to the dialog.
        bool activated = (status == "activated");

        if (!activated || register) {
            // The status result may already carry requestDisplay, and a separate "request" run is
            // made only when it is empty. An empty request still opens the dialog, which then
            // shows troubleshooting text.
            string request = Get(info, "requestDisplay");
            if (request.Length == 0) {
                Dictionary<string, string> r = RunNode("\"" + licJs + "\" request");
                request = Get(r, "requestDisplay");
            }
            string reason = Get(info, "message");

            using (ActivationForm f = new ActivationForm(request, reason, status)) {
                DialogResult dr = f.ShowDialog();
                // A result other than OK returns 4 only when not activated. In --register mode
                // with a valid licence, a cancel falls through and the service still starts.
                if (dr != DialogResult.OK && !activated) {
                    Console.WriteLine("");
                    Console.WriteLine("  未激活，已退出。需要激活码请联系 " + COMPANY + "。");
                    Console.WriteLine("");
                    return 4;
                }
            }
            // 激活完刷新一下授权信息
            info = RunNode("\"" + licJs + "\" status");
        }

        // info has been refreshed by a second status run after the dialog. The code and
        // licenseFile lines print only when those keys are non-empty.
        Console.WriteLine("");
        Console.WriteLine("  " + COMPANY + " · 地图软件深圳中衡域本地软件");
        Console.WriteLine("  授权状态：" + Get(info, "message"));
        if (Get(info, "code").Length > 0)        Console.WriteLine("  激活码  ：" + Get(info, "code"));
        if (Get(info, "licenseFile").Length > 0) Console.WriteLine("  授权文件：" + Get(info, "licenseFile"));
        Console.WriteLine("");

        // 启动服务（用本地 Node 直接跑，不再经过 cmd 管道）
        ProcessStartInfo psi = new ProcessStartInfo();
        // UseShellExecute false without CreateNoWindow lets launch.js share this console, so its
        // output appears in the same window.
        psi.FileName = NodeExe();
        string forwarded = "";
        // Forwarded arguments are each added after one space and quoted, with their quotes and the
        // backslashes before a quote or at the end escaped, so that an argument such as a folder
        // path with spaces arrives whole, e.g. ["a b","c"] gives " "a b" "c"".
        foreach (string a in rest) forwarded += " \"" + Regex.Replace(Regex.Replace(a, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
        psi.Arguments = "\"" + Path.Combine(Dir(), "tools\\launch.js") + "\"" + forwarded;
        psi.WorkingDirectory = Dir();
        psi.UseShellExecute = false;
        Log("准备启动服务：" + psi.FileName + " " + psi.Arguments);
        try {
            Process p = Process.Start(psi);
            Log("服务已启动 pid=" + p.Id);
            // The launcher stays alive for as long as the service runs and returns its exit code.
            // A non-zero code starts launch.js again with --doctor and waits for it before Pause.
            p.WaitForExit();                 // 看住服务：它退出时（含报错）我们也退出
            int code = p.ExitCode;
            Log("服务退出码=" + code);
            if (code != 0) {
                Console.WriteLine("");
                Console.WriteLine("  启动没有成功（退出码 " + code + "）。正在自动体检，请把下面的结果截图发给我们：");
                Console.WriteLine("");
                Process doctor = Process.Start(new ProcessStartInfo(NodeExe(), "\"" + Path.Combine(Dir(), "tools\\launch.js") + "\" --doctor") {
                    WorkingDirectory = Dir(), UseShellExecute = false
                });
                doctor.WaitForExit();
                Console.WriteLine("");
                Pause();
            }
            return code;
        } catch (Exception e) {
            Console.WriteLine("");
            Console.WriteLine("  [错误] 无法启动本地服务：" + e.Message);
            Console.WriteLine("  请确认安装目录里的 runtime\\node.exe 存在。");
            Console.WriteLine("");
            Pause();
            return 3;
        }
    }

    static void Pause() {
        // GMS_NO_PAUSE set to "1" skips the wait so scripted runs end at once. ReadKey throws when
        // there is no interactive console; that is ignored.
        if (Environment.GetEnvironmentVariable("GMS_NO_PAUSE") == "1") return;
        Console.WriteLine("  按任意键关闭…");
        try { Console.ReadKey(true); } catch { }
    }
}

/// <summary>
/// Modal dialog whose DialogResult Main reads. Only verify sets OK, and only after an "activated"
/// result.
/// </summary>
class ActivationForm : Form {
    const string COMPANY = "rennedor";
    readonly string requestCode;
    readonly TextBox codeBox;
    readonly Label stateLabel;

    /// <summary>
    /// request is the code to display, reason the licence script's message and state its status;
    /// Get never yields null for them. Controls sit at fixed pixel bounds in a 660x470 client area.
    /// </summary>
    public ActivationForm(string request, string reason, string state) {
        requestCode = request;
        Text = "注册系统 · 地图软件深圳中衡域本地软件";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(660, 470);
        BackColor = Color.FromArgb(247, 249, 252);
        Font = new Font("Microsoft YaHei UI", 9f);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        Label title = new Label();
        title.Text = COMPANY + " · 注册系统";
        title.Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold);
        title.ForeColor = Color.FromArgb(20, 40, 80);
        title.SetBounds(28, 20, 600, 34);
        Controls.Add(title);

        Label sub = new Label();
        sub.Text = "地图软件深圳中衡域本地软件  v1.0.0";
        sub.ForeColor = Color.FromArgb(110, 122, 140);
        sub.SetBounds(30, 56, 400, 22);
        Controls.Add(sub);

        Label t1 = new Label();
        t1.Text = "第 1 步：把这串【申请码】发给 " + COMPANY + "（微信 / 邮件均可）";
        t1.SetBounds(30, 92, 600, 22);
        Controls.Add(t1);

        TextBox req = new TextBox();
        req.Text = requestCode;
        req.ReadOnly = true;
        req.Font = new Font("Consolas", 15f, FontStyle.Bold);
        req.TextAlign = HorizontalAlignment.Center;
        req.ForeColor = Color.FromArgb(20, 60, 140);
        req.BackColor = Color.White;
        req.SetBounds(30, 116, 470, 34);
        Controls.Add(req);

        Button copyBtn = new Button();
        copyBtn.Text = "复制";
        copyBtn.SetBounds(510, 115, 120, 36);
        copyBtn.Click += (s, e) => {
            // Copies the read-only request box to the clipboard; clipboard errors are shown in red
            // on the state line.
            try { if (req.Text.Length > 0) Clipboard.SetText(req.Text); setState("申请码已复制，发给 " + COMPANY + " 即可。", false); }
            catch (Exception ex) { setState("复制失败：" + ex.Message, true); }
        };
        Controls.Add(copyBtn);

        Label t2 = new Label();
        t2.Text = "第 2 步：把收到的【激活码】粘贴到下面，点「验证并激活」";
        t2.SetBounds(30, 164, 600, 22);
        Controls.Add(t2);

        codeBox = new TextBox();
        codeBox.Font = new Font("Consolas", 9.5f);
        codeBox.Multiline = true;
        codeBox.ScrollBars = ScrollBars.Vertical;
        codeBox.SetBounds(30, 188, 600, 96);
        Controls.Add(codeBox);

        Button verifyBtn = new Button();
        verifyBtn.Text = "验证并激活";
        verifyBtn.Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
        verifyBtn.BackColor = Color.FromArgb(45, 120, 255);
        verifyBtn.ForeColor = Color.White;
        verifyBtn.FlatStyle = FlatStyle.Flat;
        verifyBtn.SetBounds(30, 296, 210, 44);
        // verify runs synchronously on the UI thread, so the window does not respond until the
        // licence script exits.
        verifyBtn.Click += (s, e) => { verify(); };
        Controls.Add(verifyBtn);

        Button pasteBtn = new Button();
        pasteBtn.Text = "从剪贴板粘贴";
        pasteBtn.SetBounds(250, 296, 150, 44);
        pasteBtn.Click += (s, e) => {
            // Replaces the code box with the trimmed clipboard text; on failure the box is left as
            // it was.
            try { codeBox.Text = Clipboard.GetText().Trim(); } catch { }
        };
        Controls.Add(pasteBtn);

        Button cancelBtn = new Button();
        cancelBtn.Text = "退出";
        cancelBtn.SetBounds(520, 296, 110, 44);
        // Closing by this button or the window frame leaves DialogResult not OK, which Main treats
        // as declined when not activated.
        cancelBtn.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(cancelBtn);

        stateLabel = new Label();
        stateLabel.SetBounds(30, 352, 600, 40);
        stateLabel.ForeColor = Color.FromArgb(180, 40, 40);
        Controls.Add(stateLabel);

        Label note = new Label();
        note.Text = "· 激活信息保存在本机，激活一次即可长期使用（有效期以激活码为准）\r\n· 激活码与本机硬件绑定，换电脑需要重新申请\r\n· 授权与技术支持：" + COMPANY;
        note.ForeColor = Color.FromArgb(120, 130, 145);
        note.SetBounds(30, 392, 600, 60);
        Controls.Add(note);

        // "expired" and "invalid" put the reason in red after a prefix. Any other non-empty
        // reason, except the not-yet-activated text, shows in red as it is. Otherwise a green
        // prompt appears.
        if (state == "expired") setState("授权已到期：" + reason, true);
        else if (state == "invalid") setState("授权信息异常：" + reason, true);
        else if (reason.Length > 0 && reason != "尚未激活") setState(reason, true);
        else setState("请输入激活码后验证。", false);

        // 申请码为空说明模块没跑起来或读写申请码失败：直接告诉客户缺什么
        if (requestCode.Length == 0) {
            // An empty request code replaces the message above with troubleshooting steps. A
            // generic reason is used when the script's message is empty.
            req.Text = "（未能生成申请码）";
            req.ForeColor = Color.FromArgb(190, 60, 60);
            t1.Text = "第 1 步失败：申请码没生成出来，按下面红字两条排查";
            string why = reason.Length > 0 ? reason : "授权模块没有返回结果";
            setState("原因：" + why + "\r\n处理：① 这台电脑是否装了 64 位 Node.js（没装就装一次，装完再双击本软件）；\r\n　　　② 安装目录里是否残留旧版运行时 runtime\\node.exe（有就删掉它，或重装前先运行旧目录的卸载.bat）。", true);
        }

        // Because the multiline box does not accept Return, Enter there triggers verification.
        // Focus starts in the code box.
        AcceptButton = verifyBtn;
        ActiveControl = codeBox;
    }

    /// <summary>
    /// The only place status text is set: red when bad, otherwise green, replacing the label's
    /// initial colour.
    /// </summary>
    void setState(string text, bool bad) {
        stateLabel.Text = text;
        stateLabel.ForeColor = bad ? Color.FromArgb(190, 40, 40) : Color.FromArgb(20, 110, 60);
    }

    void verify() {
        string input = codeBox.Text.Trim();
        // Empty input is rejected before any Node process starts.
        if (input.Length == 0) { setState("请先粘贴激活码。", true); return; }
        Cursor = Cursors.WaitCursor;
        // Quotes are removed and trailing backslashes trimmed so the code stays a single quoted
        // argument; a trailing backslash would otherwise escape the closing quote.
        Dictionary<string, string> r = Launcher.RunNode("\"" + Path.Combine(Launcher.Dir(), "lib\\license.js") + "\" activate \"" + input.Replace("\"", "").TrimEnd('\\') + "\"");
        Cursor = Cursors.Default;
        string st = r.ContainsKey("status") ? r["status"] : "";
        // Only "activated" closes the dialog with OK. Any other status, including the "error"
        // RunNode supplies when nothing ran, keeps the dialog open with the message for a retry. A
        // missing expiryText or code shows as blank.
        if (st == "activated") {
            string msg = r.ContainsKey("message") ? r["message"] : "激活成功";
            setState("✔ " + msg, false);
            MessageBox.Show(this, "激活成功！\r\n\r\n有效期：" + (r.ContainsKey("expiryText") ? r["expiryText"] : "")
                + "\r\n激活码：" + (r.ContainsKey("code") ? r["code"] : "")
                + "\r\n\r\n关闭本窗口后软件会自动打开。",
                "激活成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        } else {
            string msg = r.ContainsKey("message") ? r["message"] : "验证失败";
            setState("✘ " + msg, true);
        }
    }
}
