// Stand-in for the shell's special folders (SHGetFolderPath) as 084's ShortcutEnumerator reads them through
// Environment.GetFolderPath: Mono answers an empty path for the Windows-only folders, so those are read where
// Windows keeps them, the values "Common Start Menu", "Common Programs", "Common Startup", "Common Desktop" of
// HKLM\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders and "ProgramFilesDir (x86)" of
// HKLM\Software\Microsoft\Windows\CurrentVersion (empty where unset). It is named Environment in 084's namespace
// so that the enumerator's calls reach it; every other member is System.Environment's.
namespace Obrotro.Fenvavel.ShortcutDiscovery
{
    using Microsoft.Win32;

    public static class Environment
    {
        public enum SpecialFolder
        {
            CommonDesktopDirectory = System.Environment.SpecialFolder.CommonDesktopDirectory,
            CommonStartMenu = System.Environment.SpecialFolder.CommonStartMenu,
            CommonPrograms = System.Environment.SpecialFolder.CommonPrograms,
            CommonStartup = System.Environment.SpecialFolder.CommonStartup,
            ProgramFilesX86 = System.Environment.SpecialFolder.ProgramFilesX86,
        }

        public static bool Is64BitOperatingSystem
        {
            get { return System.Environment.Is64BitOperatingSystem; }
        }

        public static string GetFolderPath(SpecialFolder folder)
        {
            string path = System.Environment.GetFolderPath((System.Environment.SpecialFolder)folder);
            if (path.Length > 0)
            {
                return path;
            }
            const string Key = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion";
            object value = folder == SpecialFolder.ProgramFilesX86
                ? Registry.GetValue(Key, "ProgramFilesDir (x86)", null)
                : Registry.GetValue(Key + @"\Explorer\Shell Folders", folder == SpecialFolder.CommonDesktopDirectory ? "Common Desktop"
                    : folder == SpecialFolder.CommonStartMenu ? "Common Start Menu"
                    : folder == SpecialFolder.CommonPrograms ? "Common Programs" : "Common Startup", null);
            return value as string ?? string.Empty;
        }
    }
}
