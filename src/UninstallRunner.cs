/*
 * Builds and runs uninstall commands for program entries. BuildCommand turns an entry's uninstall
 * string into the line to execute, choosing a quiet variant when one is asked for. Run splits that
 * line into executable and arguments, starts it through the shell with an elevation request, and
 * polls until it exits, is canceled or times out. Every failure ends up as text in the returned
 * UninstallResult rather than as an exception. Run never sets SilentUnsupported; BuildCommand
 * reports that case only through its out parameter.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;

namespace Welraro.SoftManager
{
    /// <summary>卸载执行结果。</summary>
    public class UninstallResult
    {
        /// <summary>
        /// Set once Start returns, so it can be true together with a timeout Error.
        /// </summary>
        public bool Started;
        public bool Canceled;
        /// <summary>
        /// Stays -1 unless the process was seen to exit without a cancel.
        /// </summary>
        public int ExitCode = -1;
        public string Error = "";
        public string Command = "";
        /// <summary>选择了静默卸载但该软件并不支持，实际可能仍会弹窗。</summary>
        public bool SilentUnsupported;
    }

    /// <summary>
    /// 执行卸载命令。直接启动卸载程序并请求管理员权限，
    /// 会轮询进程退出，超时后放弃等待以免界面假死。
    /// </summary>
    public static class UninstallRunner
    {
        /// <summary>
        /// 根据条目自身的卸载方式以及静默开关构造最终要执行的命令。
        /// 静默命令优先使用卸载程序本身声明的 QuietUninstallString；MSI 可改用 /qn，
        /// 其余按常见卸载程序推断静默参数，无法推断时标记为不支持静默。
        /// </summary>
        public static string BuildCommand(ProgramEntry entry, bool silent, out bool silentUnsupported)
        {
            // The out flag is reset first, so every early return leaves it false.
            silentUnsupported = false;
            var cmd = entry.EffectiveUninstallString;
            // An empty result makes Run fail with its "no uninstall command" error.
            if (string.IsNullOrEmpty(cmd)) return "";
            bool isMsi = entry.WindowsInstaller
                || cmd.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0;
            var guid = ExtractGuid(cmd);
            if (isMsi)
            {
                // For MSI, the quiet string wins only when silent was requested.
                if (!string.IsNullOrEmpty(entry.QuietUninstallString) && silent)
                    return entry.QuietUninstallString;
                // Without a product GUID no /x line can be built, so the original command runs and
                // may show UI; a silent request is then reported as unsupported.
                if (silent && !string.IsNullOrEmpty(guid))
                    return "msiexec.exe /x " + guid + " /qn /norestart";
                // A non-silent request is never flagged, whatever the branch.
                silentUnsupported = silent;
                return cmd;
            }
            if (!silent) return cmd;
            if (!string.IsNullOrEmpty(entry.QuietUninstallString))
                return entry.QuietUninstallString;
            // 没有官方的静默命令：根据卸载程序本身推断。
            var exe = Sys.CommandExe(cmd);
            string file = "";
            // If the name can't be taken, file stays "", none of the checks below match, and the
            // entry is flagged unsupported.
            try { file = Path.GetFileName(exe).ToLowerInvariant(); } catch { }
            // These exact names get the NSIS-style /S switch appended to the original line.
            if (file == "uninstall.exe" || file == "uninst.exe" || file == "uninst000.exe" ||
                file == "uninst1.exe") return cmd + " /S";
            // Matches unins000.exe and similar names by prefix, after the exact names above that
            // share it.
            if (file.StartsWith("unins")) return cmd + " /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-";
            if (file == "update.exe") return cmd + " --uninstall";
            if (file.IndexOf("nsis", StringComparison.OrdinalIgnoreCase) >= 0) return cmd + " /S";
            silentUnsupported = true;
            return cmd;
        }

        /// <summary>
        /// Finds the first braced run of exactly 36 hex digits or dashes, e.g. "MsiExec.exe /X{…}"
        /// yields the braced part; dash positions are not checked.
        /// </summary>
        private static string ExtractGuid(string text)
        {
            var m = Regex.Match(text, @"\{[0-9A-Fa-f\-]{36}\}");
            return m.Success ? m.Value : "";
        }

        public static UninstallResult Run(string commandLine, Action<string> log, Func<bool> canceled)
        {
            // Command is filled before any validation so that error logs can include it.
            var result = new UninstallResult { Command = commandLine };
            if (string.IsNullOrEmpty(commandLine))
            {
                result.Error = "该软件没有提供卸载命令。";
                return result;
            }
            // 拆分可执行文件和参数
            string exe = "", args = "";
            // Unlike CommandExe, this split does no PATH lookup. An unquoted line without ".exe"
            // becomes the whole executable, with no arguments.
            var trimmed = commandLine.Trim();
            if (trimmed.StartsWith("\""))
            {
                int q2 = trimmed.IndexOf('"', 1);
                // A line of just "" gives q2 == 1, so the quotes are trimmed, exe is empty, and
                // the check below reports a parse error.
                if (q2 > 1)
                {
                    exe = trimmed.Substring(1, q2 - 1);
                    args = trimmed.Substring(q2 + 1).Trim();
                }
                else exe = trimmed.Trim('"');
            }
            else
            {
                int exeIdx = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (exeIdx > 0)
                {
                    exe = trimmed.Substring(0, exeIdx + 4);
                    args = trimmed.Substring(exeIdx + 4).Trim();
                }
                else exe = trimmed;
            }
            try { exe = Environment.ExpandEnvironmentVariables(exe); } catch { }
            if (string.IsNullOrEmpty(exe))
            {
                result.Error = "无法解析卸载命令。";
                return result;
            }
            string workDir = "";
            // A bare file name has no directory, so the working directory is left unset.
            try { workDir = Path.GetDirectoryName(exe); } catch { }
            try
            {
                var psi = new ProcessStartInfo();
                psi.FileName = exe;
                psi.Arguments = args;
                psi.UseShellExecute = true;            // 通过外壳启动，才能使用 Verb
                psi.Verb = "runas";                   // 请求管理员权限
                if (!string.IsNullOrEmpty(workDir) && Directory.Exists(workDir))
                    psi.WorkingDirectory = workDir;
                using (var proc = new Process())
                {
                    proc.StartInfo = psi;
                    proc.Start();
                    result.Started = true;
                    if (log != null) log("已启动：" + exe + (args.Length > 0 ? " " + args : ""));
                    var sw = Stopwatch.StartNew();
                    // Polls every 350 ms, so a cancel is noticed within about that long. Breaking
                    // out on cancel or timeout only stops waiting; disposing the Process does not
                    // end the uninstaller.
                    while (!proc.HasExited)
                    {
                        if (canceled != null && canceled()) { result.Canceled = true; break; }
                        if (sw.Elapsed.TotalMinutes > 60)
                        {
                            result.Error = "等待卸载程序超时（60 分钟），已停止等待。";
                            break;
                        }
                        Thread.Sleep(350);
                        try { proc.Refresh(); } catch { }
                    }
                    if (!result.Canceled && proc.HasExited)
                    {
                        result.ExitCode = proc.ExitCode;
                        if (log != null) log("卸载程序已退出，退出代码：" + proc.ExitCode);
                    }
                }
            }
            catch (System.ComponentModel.Win32Exception wex)
            {
                // 1223 is the Win32 ERROR_CANCELLED code, returned when the elevation prompt is
                // declined.
                result.Error = wex.NativeErrorCode == 1223
                    ? "已取消管理员授权，未执行卸载。"
                    : "无法启动卸载程序：" + wex.Message;
                Logger.Write("卸载启动失败：" + result.Command + " " + wex.Message);
            }
            catch (Exception ex)
            {
                result.Error = "无法启动卸载程序：" + ex.Message;
                Logger.Write("卸载异常：" + result.Command + " " + ex);
            }
            // Always returns a result; callers check Started, Canceled, Error and ExitCode.
            return result;
        }
    }
}
