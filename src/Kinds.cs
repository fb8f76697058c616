/*
 * Two enums classify leftover items and plugin entries by kind.
 */
namespace Welraro.SoftManager
{
    public enum LeftoverKind { Folder, File, RegistryKey, UninstallEntry, StartupItem }

    public enum PluginKind { BrowserExtension, Bho, Toolbar, SuspiciousProgram }
}
