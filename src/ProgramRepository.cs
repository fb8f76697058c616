using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace Welraro.SoftManager
{
    /// <summary>One installed-program record from Windows Uninstall registry.</summary>
    public class ProgramEntry
    {
        public string Name = "";
        public string Version = "";
        public string Publisher = "";
        public string InstallLocation = "";
        public string UninstallString = "";
        public string QuietUninstallString = "";
        public string DisplayIcon = "";
        public string InstallDateRaw = "";
        public string UrlInfo = "";
        public string HelpLink = "";

        /// <summary>Registry subkey name (the GUID / package name).</summary>
        public string KeyName = "";
        /// <summary>Full subkey path (e.g. SOFTWARE\Microsoft\Windows\...\Uninstall\{GUID}).</summary>
        public string SubKeyPath = "";
        /// <summary>Hive (LocalMachine / CurrentUser) the key came from.</summary>
        public RegistryHive Hive = RegistryHive.LocalMachine;
        /// <summary>View (Registry64 / Registry32) the key was read from.</summary>
        public RegistryView View;
        /// <summary>True if read from Wow6432Node / 32-bit registry view.</summary>
        public bool Is32Bit;
        public bool SystemComponent;
        public bool IsUpdate;
        public bool IsHidden;
        public bool NoRemove;
        public bool WindowsInstaller;

        /// <summary>EstimatedSize (KB); 0 if not provided.</summary>
        public long SizeKb;
        /// <summary>Parsed install date, null if unparseable.</summary>
        public DateTime? InstallDate;
        /// <summary>Loaded icon (the DisplayIcon field); null if no icon was found.</summary>
        public System.Drawing.Bitmap Icon;

        /// <summary>
        /// EstimatedSize is in KB, so it is converted to bytes before formatting. A value of 0 or
        /// less shows a dash.
        /// </summary>
        public string SizeText { get { return SizeKb > 0 ? Theme.SizeText(SizeKb * 1024) : "—"; } }
        public string ArchitectureText { get { return Is32Bit ? "32 位" : "64 位"; } }
        /// <summary>
        /// An entry flagged both as update and as system component reads as an update here.
        /// </summary>
        public string KindText { get
        {
            if (IsUpdate) return "系统更新";
            if (SystemComponent) return "系统组件";
            return Is32Bit ? "32 位" : "64 位";
        } }

        /// <summary>True for system components / updates — surface a soft warning instead of refusing.</summary>
        public bool IsSystemItem { get { return SystemComponent || IsUpdate || IsHidden; } }

        /// <summary>
        /// The actual uninstall command line. If UninstallString is empty but the entry is an
        /// MSI-installed program (WindowsInstaller == 1), falls back to "MsiExec.exe /X{GUID}"
        /// when the KeyName looks like a GUID.
        /// </summary>
        public string EffectiveUninstallString
        {
            get
            {
                // A non-empty UninstallString always wins; the MsiExec fallback is used only when
                // it is empty.
                if (!string.IsNullOrEmpty(UninstallString)) return UninstallString;
                if (WindowsInstaller && IsGuid(KeyName))
                    return "MsiExec.exe /X" + KeyName;
                return "";
            }
        }

        /// <summary>
        /// NoRemove blocks uninstall even when a command exists.
        /// </summary>
        public bool CanUninstall { get { return EffectiveUninstallString.Length > 0 && !NoRemove; } }

        /// <summary>The full registry path including hive prefix, for display.</summary>
        public string RegistryDisplay
        {
            get
            {
                // Any hive other than LocalMachine is shown as HKEY_CURRENT_USER; the scanner only
                // reads these two.
                string hive = (Hive == RegistryHive.LocalMachine) ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER";
                return hive + "\\" + SubKeyPath;
            }
        }

        public string UninstallDisplay { get { return string.IsNullOrEmpty(EffectiveUninstallString) ? "（未提供卸载程序）" : EffectiveUninstallString; } }

        static bool IsGuid(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            // The key must be braced with 36 hex digits or hyphens inside; any other key name gets
            // no MsiExec fallback.
            return Regex.IsMatch(text,
                @"^\{[0-9A-Fa-f\-]{36}\}$");
        }

        public override string ToString() { return Name; }
    }

    /// <summary>In-memory cache of installed programs.</summary>
    public class ProgramRepository
    {
        public readonly List<ProgramEntry> All = new List<ProgramEntry>();
        public bool IsLoading;
        public bool IsLoaded;
        public string Error = "";

        /// <summary>Optional Invoke-style dispatcher so the worker thread can apply results on the UI thread.</summary>
        public Action<Action> Dispatcher;

        /// <summary>Fires after a scan is applied (on the dispatcher thread).</summary>
        public event EventHandler Changed;

        /// <summary>Normal visible user software. Hidden, system and update rows are excluded.</summary>
        public IEnumerable<ProgramEntry> NormalItems
        {
            // These are the same three flags as IsSystemItem, so NormalItems holds exactly the
            // entries that get no system warning.
            get { return All.Where(p => !p.SystemComponent && !p.IsUpdate && !p.IsHidden); }
        }

        /// <summary>Begin a background scan; safe to call repeatedly (no-op while a scan is running).</summary>
        public void LoadAsync()
        {
            // IsLoading is reset only in Apply, so further calls are ignored until the running
            // scan has been applied.
            if (IsLoading) return;
            IsLoading = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<ProgramEntry> result = null;
                string error = null;
                // A failed scan still reaches Apply with a null result. That clears the list,
                // records the message and resets IsLoading.
                try { result = ProgramScanner.ScanAll(); }
                catch (Exception ex) { error = ex.Message; Logger.Write("扫描已安装软件异常：" + ex); }
                // Without a dispatcher, Apply and Changed run on the thread-pool thread.
                if (Dispatcher != null) Dispatcher(delegate { Apply(result, error); });
                else Apply(result, error);
            });
        }

        private void Apply(List<ProgramEntry> result, string error)
        {
            IsLoading = false;
            IsLoaded = true;
            // The same list instance is cleared and refilled, so anyone holding All sees the new
            // contents.
            All.Clear();
            if (result != null) All.AddRange(result);
            Error = error ?? "";
            if (Changed != null) Changed(this, EventArgs.Empty);
        }
    }
}
