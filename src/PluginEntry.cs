/*
 * Holds one detected plugin: display text, a risk label and score, and a DeletePath or a registry
 * hive, subkey, value name and view used to locate it.
 */
using Microsoft.Win32;

namespace Welraro.SoftManager
{
    public class PluginEntry
    {
        public string Name = "";
        public PluginKind Kind;
        public string Risk = "常规";
        public int RiskScore;
        public string Source = "";
        public string Location = "";
        public string Detail = "";
        public string Permissions = "";
        public string Publisher = "";
        public string Browser = "";
        public string DeletePath = "";
        public string Hive = "";
        public string SubKey = "";
        public string ValueName = "";
        public RegistryView View;
        public ProgramEntry Program;

        public string KindText
        {
            get
            {
                // Any kind other than the three named falls back to the generic label.
                switch (Kind)
                {
                    case PluginKind.BrowserExtension: return "浏览器扩展";
                    case PluginKind.Bho: return "浏览器插件 BHO";
                    case PluginKind.Toolbar: return "IE 工具栏";
                    default: return "可疑小软件";
                }
            }
        }

        /// <summary>
        /// Compares the Risk label text exactly; RiskScore is not consulted.
        /// </summary>
        public bool IsHighRisk { get { return Risk == "高风险"; } }
        public bool IsRegistryItem { get { return Kind == PluginKind.Bho || Kind == PluginKind.Toolbar; } }
    }
}
