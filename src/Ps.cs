/*
 * Runs PowerShell hidden and reads both output streams asynchronously. The out exit code reports
 * the result: the process exit code, -2 after a timeout kill, or -1 when starting or reading
 * throws.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace Welraro.SoftManager
{
	/// <summary>后台 PowerShell 调用器：不弹出窗口。</summary>
	public static class Ps
	{
		public static string RunFile(string scriptPath, int timeoutMs, out int exitCode)
		{
			// The path is wrapped in quotes so that spaces in it survive, and -File runs it as a
			// script.
			return Run("-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + scriptPath + "\"", timeoutMs, out exitCode);
		}

		public static string Run(string arguments, int timeoutMs, out int exitCode)
		{
			exitCode = -1;
			try
			{
				ProcessStartInfo psi = new ProcessStartInfo();
				psi.FileName = "powershell.exe";
				psi.Arguments = arguments;
				psi.UseShellExecute = false;
				psi.CreateNoWindow = true;
				psi.RedirectStandardOutput = true;
				psi.RedirectStandardError = true;
				psi.StandardOutputEncoding = Encoding.UTF8;
				psi.StandardErrorEncoding = Encoding.UTF8;
				psi.WindowStyle = ProcessWindowStyle.Hidden;
				using (Process p = new Process())
				{
					p.StartInfo = psi;
					StringBuilder output = new StringBuilder();
					StringBuilder error = new StringBuilder();
					p.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) output.AppendLine(e.Data); };
					p.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) error.AppendLine(e.Data); };
					p.Start();
					p.BeginOutputReadLine();
					p.BeginErrorReadLine();
					// On timeout the process is killed and whatever stdout arrived so far is
					// returned.
					if (!p.WaitForExit(timeoutMs))
					{
						try { p.Kill(); } catch { }
						exitCode = -2;
						return output.ToString();
					}
					// 等异步的输出读取把剩余数据收完
					try { p.WaitForExit(); } catch { }
					exitCode = p.ExitCode;
					string err = error.ToString();
					// Stderr is returned only when stdout is empty, so a run that fails with no
					// stdout still yields its error text.
					if (output.Length == 0 && !string.IsNullOrEmpty(err)) return err;
					return output.ToString();
				}
			}
			catch (Exception ex)
			{
				Logger.Write("PowerShell 调用失败：" + ex.Message);
				return "";
			}
		}
	}
}
