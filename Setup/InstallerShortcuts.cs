/*
 * Makes the user's shortcuts to the installed app through WScript.Shell: one on the desktop and one
 * in the Start menu's Programs folder. Where that shell object cannot be made, as on a system
 * without COM, the app is still installed and is started from its folder.
 */
using System;
using System.IO;

internal static class InstallerShortcuts
{
    /// <summary>
    /// Returns "" when both shortcuts were made, else one sentence for the user.
    /// </summary>
    public static string CreateUserLinks(string name, string app)
    {
        string target = Path.GetDirectoryName(app);
        try
        {
            foreach (var folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
            {
                var shell = Type.GetTypeFromProgID("WScript.Shell");
                dynamic shellObject = Activator.CreateInstance(shell);
                dynamic link = shellObject.CreateShortcut(Path.Combine(Environment.GetFolderPath(folder), name + ".lnk"));
                link.TargetPath = app;
                link.WorkingDirectory = target;
                link.IconLocation = app + ",0";
                link.Save();
            }
            return "";
        }
        catch { return "未能创建桌面和开始菜单快捷方式，请从安装文件夹启动 LightTranslate.exe。"; }
    }
}
