using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Vallaza.Agent.Service;

public static class Tray
{
    private static readonly object _lock = new();
    private static NotifyIcon? _icon;
    private static bool _inited;

    public static void InitOnce()
    {
        if (_inited) return;
        lock (_lock)
        {
            // This second check inside the lock means concurrent callers create only one icon.
            if (_inited) return;

            string icoPath = Path.Combine(AppContext.BaseDirectory, "Vallaza.ico");
            _icon = new NotifyIcon
            {
                Icon = File.Exists(icoPath) ? new Icon(icoPath) : SystemIcons.Application,
                Text = $"Vallaza Agent (PID {Process.GetCurrentProcess().Id})",
                Visible = true,
                ContextMenuStrip = BuildMenu(),
            };

            // 앱 종료 시 트레이 정리
            Application.ApplicationExit += (_, __) => Dispose();

            _inited = true;
        }
    }

    /// <summary>콘솔에서 보이도록 강제로 표시 (셸 재시작 대비 토글)</summary>
    public static void ReShow()
    {
        lock (_lock)
        {
            if (_icon is null) return;
            // Toggling visibility re-registers the icon, which brings it back after the shell
            // restarts.
            _icon.Visible = false;
            _icon.Visible = true;
        }
    }

    public static void Dispose()
    {
        lock (_lock)
        {
            if (_icon is not null)
            {
                _icon.Visible = false;
                _icon.Dispose();
                _icon = null;
            }
            // Cleared so a later InitOnce can create a new icon.
            _inited = false;
        }
    }

    private static ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();

        menu.Items.Add("대시보드 열기", null, (_, __) =>
        {
            // UseShellExecute is needed for a URL to open in the default browser, and .NET
            // defaults it to false.
            Process.Start(new ProcessStartInfo
            {
                FileName = "http://localhost:8765",
                UseShellExecute = true
            });
        });

        menu.Items.Add("종료", null, (_, __) =>
        {
            // Raises ApplicationExit, which runs Dispose and removes the icon.
            Application.Exit();
        });

        return menu;
    }
}
