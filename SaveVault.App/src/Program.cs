using System.Reflection;
using System.Runtime.Versioning;
using System.Text;
using System.Windows;
using SaveVault.Core;
#if WINDOWS
using System.Windows.Forms;
using Clipboard = System.Windows.Forms.Clipboard;
using MessageBox = System.Windows.Forms.MessageBox;
#endif

namespace SaveVault.App;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Each headless mode is checked before any WPF App is created, so these modes never show
        // the tray or the UI. The first matching flag wins, in the order --mcp,
        // --claude-code-hook, --smoke-launch.
        if (args.Contains("--mcp"))
        {
            AttachStdioStreams();
            var mcpServer = new McpServer(new SaveFileManager(), AppVersion);
            mcpServer.Run();
            return 0;
        }

        if (args.Contains("--claude-code-hook"))
        {
            AttachStdioStreams();
            // An empty or missing SAVE_VAULT_ROOT falls back to the manager's default root rather
            // than using an empty path.
            var root = Environment.GetEnvironmentVariable("SAVE_VAULT_ROOT");
            var hookManager = string.IsNullOrEmpty(root) ? new SaveFileManager() : new SaveFileManager(root);
            var hook = new ClaudeCodeHook(hookManager);
            hook.Run();
            return 0;
        }

        // The smoke test only proves that the default knowledge base can be created and that the
        // HTTP server starts. The using declaration disposes the server before Main returns.
        if (args.Contains("--smoke-launch"))
        {
            var manager = new SaveFileManager();
            manager.EnsureDefaultKnowledgeBase();
            using var server = new HttpServer(manager, AppVersion);
            server.Start();
            Console.WriteLine("OK");
            return 0;
        }

#if WINDOWS
        var app = new App();
        app.InitializeComponent();
        return app.Run();
#else
        Console.Error.WriteLine("The Save Vault tray app runs on Windows only.");
        return 1;
#endif
    }

    public static string AppVersion
    {
        get
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return version?.ToString(3) ?? "0.0.0";
        }
    }

    private static void AttachStdioStreams()
    {
        // The encoding object is built with false, so no byte order mark is emitted. A BOM at the
        // start of stdout would come before the first protocol message and corrupt it. stdin still
        // uses Encoding.UTF8, which accepts input with or without a BOM.
        var utf8 = new UTF8Encoding(false);
        Console.SetIn(new StreamReader(Console.OpenStandardInput(), Encoding.UTF8));
        // AutoFlush makes each write reach the peer at once. Without it, replies could sit in the
        // buffer while the other side waits for them.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true });
        Console.SetError(new StreamWriter(Console.OpenStandardError(), utf8) { AutoFlush = true });
    }
}

#if WINDOWS
[SupportedOSPlatform("windows")]
public sealed class TrayIconController : IDisposable
{
    private readonly SaveFileManager fileManager;
    private readonly Preferences prefs;
    private readonly Analytics analytics;
    private readonly Action quit;
    private readonly NotifyIcon icon;
    private readonly ContextMenuStrip menu;
    private readonly ToolStripMenuItem claudeItem;
    private readonly ToolStripMenuItem claudeCodeItem;
    private readonly ToolStripMenuItem chatgptItem;
    private readonly ToolStripMenuItem launchAtLoginItem;
    private readonly ChatGPTConfig chatGptConfig;
    private readonly McpRelayClient relayClient;

    public TrayIconController(
        SaveFileManager fileManager,
        Preferences prefs,
        Analytics analytics,
        Action quit)
    {
        this.fileManager = fileManager;
        this.prefs = prefs;
        this.analytics = analytics;
        this.quit = quit;
        this.chatGptConfig = new ChatGPTConfig(prefs);
        this.relayClient = new McpRelayClient(
            fileManager,
            chatGptConfig,
            Program.AppVersion,
            (ev, props) => analytics.Track(ev, props));
        // The relay is started when the saved ChatGPT setting is already on, so the connector
        // survives restarts without a menu click.
        if (chatGptConfig.IsEnabled) relayClient.Enable();

        menu = new ContextMenuStrip();
        menu.Items.Add("Save Vault").Enabled = false;
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Open Vault", null, OnOpenVault);
        menu.Items.Add(new ToolStripSeparator());
        claudeItem = new ToolStripMenuItem("Connect Claude Desktop", null, OnToggleClaude);
        menu.Items.Add(claudeItem);
        claudeCodeItem = new ToolStripMenuItem("Connect Claude Code", null, OnToggleClaudeCode);
        menu.Items.Add(claudeCodeItem);
        chatgptItem = new ToolStripMenuItem("Connect ChatGPT", null, OnToggleChatGpt);
        menu.Items.Add(chatgptItem);
        menu.Items.Add(new ToolStripSeparator());
        launchAtLoginItem = new ToolStripMenuItem("Launch at Login", null, OnToggleLaunchAtLogin);
        menu.Items.Add(launchAtLoginItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit Save Vault", null, OnQuit);
        // Checkmarks are recomputed on every open, because config files and the login setting can
        // change outside this process.
        menu.Opening += (_, _) => RefreshMenuState();

        icon = new NotifyIcon
        {
            Icon = LoadTrayIcon(),
            Text = "Save Vault",
            Visible = true,
            ContextMenuStrip = menu,
        };
        // Also show the menu on single left-click.
        icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) ShowMenuAtCursor();
        };
    }

    private void ShowMenuAtCursor()
    {
        var show = menu.GetType().GetMethod(
            "ShowDropDown",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        // The non-public ShowDropDown opens the strip the way a right-click does, positioned near
        // the tray. If reflection cannot find it, the public Show at the cursor position is used
        // instead.
        if (show is not null) show.Invoke(menu, null);
        else menu.Show(Cursor.Position);
    }

    private static System.Drawing.Icon LoadTrayIcon()
    {
        try
        {
            using var stream = System.Windows.Application
                .GetResourceStream(new Uri("pack://application:,,,/Assets/SaveVault.ico", UriKind.Absolute))!
                .Stream;
            return new System.Drawing.Icon(stream);
        }
        catch
        {
            // Any failure to load the packed icon falls back to the generic application icon, so
            // the tray entry still appears.
            return System.Drawing.SystemIcons.Application;
        }
    }

    private void RefreshMenuState()
    {
        var claude = new ClaudeConfig(ExecPath);
        var claudeCode = new ClaudeCodeConfig(ExecPath, fileManager.RootPath);
        claudeItem.Checked = claude.IsConfigured;
        claudeCodeItem.Checked = claudeCode.IsConfigured;
        chatgptItem.Checked = chatGptConfig.IsEnabled;
        launchAtLoginItem.Checked = LaunchAtLogin.IsEnabled;
    }

    /// <summary>
    /// The path is resolved in three steps: the process path first, then the main module's file
    /// name, then a bare file name as the last resort. This is the path written into assistant
    /// configs and the login entry.
    /// </summary>
    private static string ExecPath =>
        Environment.ProcessPath ??
        System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ??
        "Save Vault.exe";

    private void OnOpenVault(object? sender, EventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = fileManager.RootPath,
                UseShellExecute = true,
            });
            analytics.Track("vault_finder_opened", new Dictionary<string, object?> { ["source"] = "tray" });
        }
        catch (Exception ex) { ShowError("Open Vault", ex.Message); }
    }

    private void OnToggleClaude(object? sender, EventArgs e)
    {
        var cfg = new ClaudeConfig(ExecPath);
        // A failing config write or removal is reported in a message box rather than crashing the
        // tray. The analytics event fires only after success.
        try
        {
            if (cfg.IsConfigured)
            {
                cfg.RemoveConfig();
                analytics.Track("vault_claude_disconnected");
            }
            else
            {
                cfg.WriteConfig();
                analytics.Track("vault_claude_connected");
                ShowInfo("Save MCP Connected",
                    "Claude will now check your Save Vault knowledge bases before answering questions. Restart Claude Desktop for the change to take effect.");
            }
        }
        catch (Exception ex)
        {
            ShowError("Claude Desktop", ex.Message);
        }
    }

    private void OnToggleClaudeCode(object? sender, EventArgs e)
    {
        var cfg = new ClaudeCodeConfig(ExecPath, fileManager.RootPath);
        try
        {
            if (cfg.IsConfigured)
            {
                cfg.RemoveConfig();
                analytics.Track("vault_claude_code_disconnected");
            }
            else
            {
                cfg.WriteConfig();
                analytics.Track("vault_claude_code_connected");
                ShowInfo("Save Vault connected to Claude Code",
                    "Before every message, Claude Code will check your Save Vault for relevant saved content. Restart Claude Code for the change to take effect.");
            }
        }
        catch (Exception ex) { ShowError("Claude Code", ex.Message); }
    }

    private void OnToggleChatGpt(object? sender, EventArgs e)
    {
        // Disabling returns early, so the connector URL is only copied and shown when turning the
        // connector on.
        if (chatGptConfig.IsEnabled)
        {
            relayClient.Disable();
            analytics.Track("vault_chatgpt_connector_disabled");
            return;
        }

        relayClient.Enable();
        analytics.Track("vault_chatgpt_connector_enabled");

        // A clipboard failure is ignored, and the URL is still shown in the message so it can be
        // copied by hand.
        try { Clipboard.SetText(chatGptConfig.ConnectorURL); } catch { }

        ShowInfo("ChatGPT connector URL copied",
            $"Paste this into ChatGPT → Settings → Connectors → Create:\n\n{chatGptConfig.ConnectorURL}");
    }

    private void OnToggleLaunchAtLogin(object? sender, EventArgs e)
    {
        // The new state is read fresh from LaunchAtLogin rather than from the menu checkmark.
        var desired = !LaunchAtLogin.IsEnabled;
        LaunchAtLogin.SetEnabled(desired, ExecPath);
        analytics.Track("vault_launch_at_login_toggled", new Dictionary<string, object?> { ["enabled"] = desired });
    }

    private void OnQuit(object? sender, EventArgs e)
    {
        analytics.Track("vault_quit_clicked");
        quit();
    }

    private static void ShowInfo(string title, string body)
    {
        MessageBox.Show(body, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static void ShowError(string title, string body)
    {
        MessageBox.Show(body, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    public void Dispose()
    {
        // Each step is guarded separately, so one failure does not stop the rest. The icon is
        // hidden before it is disposed, so the tray entry is removed.
        try { relayClient.Dispose(); } catch { }
        try { icon.Visible = false; } catch { }
        try { icon.Dispose(); } catch { }
        try { menu.Dispose(); } catch { }
    }
}
#endif
