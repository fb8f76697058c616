namespace Welraro.SoftManager
{
	/// <summary>一条开机启动项。</summary>
	public class StartupEntry
	{
		public string Name = "";
		public string Command = "";
		public string SourceLabel = "";
		public string Location = "";
		public string Id = "";
		public bool Enabled = true;
		/// <summary>
		/// This is computed from Enabled on every read, so it cannot drift from it.
		/// </summary>
		public string StatusText { get { return Enabled ? "已启用" : "已禁用"; } }
		// 写回所需的来源字段
		public bool IsRegistry;
		public string Hive = "";
		/// <summary>The registry view the value was found in; Default for the other sources.</summary>
		public Microsoft.Win32.RegistryView View;
		public string KeyPath = "";
		public string ValueName = "";
		public string FilePath = "";
		public string StoredPath = "";
		public bool TargetMissing;
	}
}
