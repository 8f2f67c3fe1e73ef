/*
 * Puts an icon for the given WPF window into the Windows notification area through
 * Shell_NotifyIconW and routes its mouse clicks back to the app. Initialize takes the window's
 * native handle, hooks its message loop so tray callbacks arrive as WM_TRAYICON, loads an icon
 * handle and adds the icon. ShowBalloonNotification then modifies that same icon, and Remove
 * deletes it and frees the icon handles this class owns. Every call identifies the icon by the
 * window handle plus the fixed id 1001, so all three must use the same pair. A single or double
 * left click raises OnOpenRequested, and a right click opens the supplied context menu.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace iCleaner.Services
{
    /// <summary>
    /// Sistema Interativo de Ícone Minimalista na Bandeja do Sistema (System Tray) do Windows 11.
    /// Implementado via interop nativo Win32 Shell_NotifyIconW com gerenciamento de ciclo de vida seguro.
    /// </summary>
    public class TrayIconService : IDisposable
    {
        /// <summary>
        /// Native handle of the owning window. It stays zero until Initialize runs, and while it is
        /// zero the balloon and delete calls are skipped.
        /// </summary>
        private nint _hwnd = nint.Zero;
        /// <summary>
        /// Handle given to the shell. It belongs to _managedIcon, _extractedIcon or the shared
        /// system icon, so this field itself is never destroyed directly.
        /// </summary>
        private nint _hIcon = nint.Zero;
        private System.Drawing.Icon? _managedIcon;
        /// <summary>
        /// Set only when the icon comes from the executable, and Remove destroys it with
        /// DestroyIcon.
        /// </summary>
        private nint _extractedIcon = nint.Zero;

        /// <summary>
        /// True only after the shell has accepted NIM_ADD. Balloon and delete calls are skipped
        /// while it is false, and Remove resets it so a second call does not delete again.
        /// </summary>
        private bool _isAdded = false;
        private readonly Window _window;
        private ContextMenu? _contextMenu;

        // Constantes Win32 Message
        private const int WM_USER = 0x0400;
        /// <summary>
        /// Callback message id in the WM_USER range. It is passed to the shell as uCallbackMessage
        /// and matched again in WndProc.
        /// </summary>
        public const int WM_TRAYICON = WM_USER + 101;
        private const int WM_LBUTTONDBLCLK = 0x0203;
        private const int WM_RBUTTONUP = 0x0205;

        // Constantes Win32 Flags
        private const uint NIM_ADD = 0x00000000;
        private const uint NIM_MODIFY = 0x00000001;
        private const uint NIM_DELETE = 0x00000002;

        private const uint NIF_MESSAGE = 0x00000001;
        private const uint NIF_ICON = 0x00000002;
        private const uint NIF_TIP = 0x00000004;

        /// <summary>
        /// Mirrors the Win32 NOTIFYICONDATAW layout, so field order and the fixed buffer lengths (a
        /// 128-character tip, 256-character info text and 64-character title) must match it. cbSize
        /// is filled from Marshal.SizeOf so the shell reads the struct at this size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NOTIFYICONDATA
        {
            public int cbSize;
            public nint hWnd;
            public int uID;
            public uint uFlags;
            public int uCallbackMessage;
            public nint hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szTip;
            public int dwState;
            public int dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szInfo;
            public int uTimeoutOrVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szInfoTitle;
            public int dwInfoFlags;
            public Guid guidItem;
            public nint hBalloonIcon;
        }

        /// <summary>
        /// Returns false when the shell rejects the request. Initialize keeps that result in
        /// _isAdded, while the modify and delete calls ignore it.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Shell_NotifyIcon(uint dwMessage, ref NOTIFYICONDATA pnid);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(nint hIcon);

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern uint ExtractIconEx(string szFileName, int nIconIndex, out nint phiconLarge, out nint phiconSmall, uint nIcons);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint hWnd);

        /// <summary>
        /// Raised from WndProc, on the window's thread, when the icon is clicked with the left
        /// button. The handler decides how to bring the window back.
        /// </summary>
        public event Action? OnOpenRequested;

        /// <summary>
        /// Construtor com injeção obrigatória da janela.
        /// </summary>
        public TrayIconService(Window window)
        {
            // Only stores the window; nothing touches its native handle until Initialize runs.
            _window = window;
        }

        /// <summary>
        /// Inicializa o ícone da bandeja na janela do sistema.
        /// </summary>
        public void Initialize(ContextMenu contextMenu)
        {
            // Kept for WndProc, which opens this menu on a right click.
            _contextMenu = contextMenu;

            var interopHelper = new WindowInteropHelper(_window);
            // The handle is zero until the window's native window has been created, so Initialize
            // must be called only after the window has been created or shown.
            _hwnd = interopHelper.Handle;

            HwndSource? source = HwndSource.FromHwnd(_hwnd);
            // The hook lets WndProc see the tray callback messages sent to this window; without
            // it, clicks on the icon do nothing.
            source?.AddHook(WndProc);

            _hIcon = LoadAppIcon();

            // uID 1001 together with hWnd identifies this icon to the shell, and
            // ShowBalloonNotification and Remove repeat the same pair.
            NOTIFYICONDATA data = new NOTIFYICONDATA
            {
                cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
                hWnd = _hwnd,
                uID = 1001,
                uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
                uCallbackMessage = WM_TRAYICON,
                hIcon = _hIcon,
                szTip = "iCleaner PRO — Otimizador e Proteção"
            };

            _isAdded = Shell_NotifyIcon(NIM_ADD, ref data);
        }

        /// <summary>
        /// Carrega o ícone da aplicação de forma robusta do Pack URI embutido, caminhos de saída e extração nativa do .exe.
        /// </summary>
        private nint LoadAppIcon()
        {
            // Sources are tried in this order: the embedded pack resource, four file locations
            // beside the app, the executable's own icon, then the stock application icon. The
            // first non-zero handle wins, and each attempt swallows its exceptions so a missing or
            // unreadable source just moves on to the next.
            try
            {
                var streamInfo = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/icone.ico", UriKind.Absolute));
                if (streamInfo?.Stream != null)
                {
                    // Requests the 16x16 image from the .ico. The returned handle stays valid only
                    // while _managedIcon is alive, which is why the object is kept in a field
                    // until Remove.
                    _managedIcon = new System.Drawing.Icon(streamInfo.Stream, 16, 16);
                    if (_managedIcon.Handle != nint.Zero)
                        return _managedIcon.Handle;
                }
            }
            catch { /* Fallback de Pack URI */ }

            // Checks both the app folder and its Assets subfolder, under each of two
            // base-directory APIs.
            string[] paths = new[]
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icone.ico"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "icone.ico"),
                Path.Combine(AppContext.BaseDirectory, "icone.ico"),
                Path.Combine(AppContext.BaseDirectory, "Assets", "icone.ico")
            };

            foreach (string path in paths)
            {
                if (File.Exists(path))
                {
                    try
                    {
                        _managedIcon = new System.Drawing.Icon(path, 16, 16);
                        if (_managedIcon.Handle != nint.Zero)
                            return _managedIcon.Handle;
                    }
                    catch { /* Continua */ }
                }
            }

            try
            {
                // Environment.ProcessPath is preferred, and the process main module's file name is
                // used when it is null.
                string? exePath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
                {
                    // ExtractIconEx creates icon handles that are not owned by _managedIcon; the
                    // small icon is preferred because the tray draws at 16x16. The unused handle
                    // is destroyed here and the kept one, in _extractedIcon, by Remove.
                    ExtractIconEx(exePath, 0, out nint large, out nint small, 1);
                    if (small != nint.Zero && large != nint.Zero) DestroyIcon(large);
                    _extractedIcon = small != nint.Zero ? small : large;
                    if (_extractedIcon != nint.Zero) return _extractedIcon;
                }
            }
            catch { /* Fallback de sistema */ }

            // Shared stock icon used when every other source fails. It is not stored in a field,
            // so Remove never disposes or destroys it.
            return System.Drawing.SystemIcons.Application.Handle;
        }

        /// <summary>
        /// Procedimento hook nativo de recebimento de mensagens (WndProc) escutando cliques do mouse na bandeja.
        /// </summary>
        private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            // Only tray callbacks are handled here. Every other message leaves handled false, so
            // WPF processes it normally.
            if (msg == WM_TRAYICON)
            {
                // Because no notify-icon version is ever set, lParam carries the mouse message
                // itself, for example 0x0203 for a left double click.
                int clickValue = lParam.ToInt32();
                // 0x0202 is WM_LBUTTONUP, so a single left click opens the app as well as a double
                // click.
                if (clickValue == WM_LBUTTONDBLCLK || clickValue == 0x0202)
                {
                    OnOpenRequested?.Invoke();
                    handled = true;
                }
                else if (clickValue == WM_RBUTTONUP)
                {
                    if (_contextMenu != null)
                    {
                        // Bringing the window to the foreground first lets the popup menu close
                        // normally when the user clicks elsewhere.
                        SetForegroundWindow(_hwnd);
                        _contextMenu.PlacementTarget = _window;
                        _contextMenu.IsOpen = true;
                    }
                    // Marked handled even when no menu is set, so the right click never reaches
                    // the window.
                    handled = true;
                }
            }
            return nint.Zero;
        }

        /// <summary>
        /// Emite um balão de notificação amigável no Windows 11.
        /// </summary>
        public void ShowBalloonNotification(string title, string message)
        {
            try
            {
                // Does nothing before a successful Initialize or after Remove. Exceptions are
                // swallowed, so a failed notification never reaches the caller.
                if (_isAdded && _hwnd != nint.Zero)
                {
                    // NIF_INFO makes the shell show szInfoTitle and szInfo as a notification on
                    // the existing icon. A null title falls back to the app name, and a null
                    // message falls back to empty text.
                    NOTIFYICONDATA data = new NOTIFYICONDATA
                    {
                        cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
                        hWnd = _hwnd,
                        uID = 1001,
                        uFlags = NIF_INFO | NIF_MESSAGE | NIF_ICON | NIF_TIP,
                        uCallbackMessage = WM_TRAYICON,
                        hIcon = _hIcon,
                        szTip = "iCleaner PRO — Otimizador e Proteção",
                        szInfo = message ?? "",
                        szInfoTitle = title ?? "iCleaner PRO",
                        dwInfoFlags = NIIF_INFO
                    };
                    Shell_NotifyIcon(NIM_MODIFY, ref data);
                }
            }
            catch { /* Silencia falhas de notificação */ }
        }

        /// <summary>
        /// NIF_INFO enables the info text fields, and NIIF_INFO selects the information icon shown
        /// in the notification.
        /// </summary>
        private const uint NIF_INFO = 0x00000010;
        private const int NIIF_INFO = 0x00000001;

        /// <summary>
        /// Remove o ícone da bandeja do sistema de forma segura limpando recursos nativos e gerenciados.
        /// </summary>
        public void Remove()
        {
            // Deletion needs only the same hWnd and uID that Initialize used.
            if (_isAdded && _hwnd != nint.Zero)
            {
                NOTIFYICONDATA data = new NOTIFYICONDATA
                {
                    cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
                    hWnd = _hwnd,
                    uID = 1001
                };
                Shell_NotifyIcon(NIM_DELETE, ref data);
                _isAdded = false;
            }

            // Icons are released only after the shell entry is gone, since the shell may keep
            // drawing with _hIcon until then.
            _managedIcon?.Dispose();
            _managedIcon = null;
            // Zeroing the handle after DestroyIcon stops a second Remove, such as the one Dispose
            // makes, from destroying it twice.
            if (_extractedIcon != nint.Zero) DestroyIcon(_extractedIcon);
            _extractedIcon = nint.Zero;
        }

        public void Dispose()
        {
            // Does the same work as Remove, and both can safely be called more than once.
            Remove();
        }
    }
}
