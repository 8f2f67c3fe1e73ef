using System;
using Microsoft.Win32;

namespace iCleaner.Services
{
    /// <summary>
    /// Entrada de inicialização automática do usuário atual (chave Run). O programa é iniciado com
    /// "--tray", argumento que App.OnStartup lê para começar minimizado na bandeja.
    /// </summary>
    public static class AutoStartService
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "iCleaner PRO";

        public static void SetAutoStart(bool enable)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
                if (enable)
                    key.SetValue(ValueName, $"\"{Environment.ProcessPath}\" --tray");
                else
                    key.DeleteValue(ValueName, false);
            }
            catch { }
        }

        public static bool IsAutoStartEnabled()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
                return key?.GetValue(ValueName) != null;
            }
            catch
            {
                return false;
            }
        }
    }
}
