/*
 * Static helpers for a packaged Windows app. CheckCtiLinkAsync takes the bundled cti_link.exe for
 * the running CPU architecture, copies it into the common application data folder when its MD5
 * differs, and keeps a shortcut to it under Documents\CTI. Settings live in a local-settings
 * container named by GetAppVersion's string. InitLocalSettings fills that container, either by
 * migrating an older version's container or from App.config. The read and AddUpdate methods reach
 * the same container by recomputing that string, so InitLocalSettings must create it before writes
 * for a new version take effect. Most methods catch and log exceptions through Logger and return a
 * fallback value (null, false, "" or true) instead of throwing.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Configuration;
using Windows.ApplicationModel.Resources;
using System.Diagnostics;
using System.IO;
using Windows.Storage;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;
using cti_win.Sources.Logic;
using Windows.ApplicationModel;
using WindowsDisplayAPI;
using Windows.ApplicationModel.Calls;
using Windows.Foundation;

namespace cti_win.Sources.Utils
{
    class MyUtils
    {
        public static string GetAppVersion()
        {
            PackageVersion version = Package.Current.Id.Version;
            return String.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);
        }

        /// <summary>
        /// Maps the OS architecture to the folder name used under cti_link in the package. Arm and
        /// Arm64 both give "ARM", and any architecture not listed gives "unknown", which
        /// CheckCtiLinkAsync then lowercases into a folder path.
        /// </summary>
        public static string getCPU()
        {
            switch (RuntimeInformation.OSArchitecture)
            {
                case Architecture.X86: return "X86";
                case Architecture.X64: return "X64";
                case Architecture.Arm: return "ARM";
                case Architecture.Arm64: return "ARM";
                case Architecture.Wasm: return "WASM";
                case Architecture.S390x: return "S390X";
            }
            return "unknown";
        }

        public static async Task CheckCtiLinkAsync()
        {
            try
            {
                String CPU = getCPU();
                Logger.Instance.Info(nameof(MyUtils), "CheckCtiLink / CPU is: " + CPU);
                // The source is the packaged binary for this architecture, for example install
                // folder\cti_link\x64\cti_link.exe on X64. The md5 text file is read from the same
                // architecture folder through an app-package URI.
                String localFile = Package.Current.InstalledLocation.Path + "\\cti_link\\" + CPU.ToLower() + "\\cti_link.exe";
                Logger.Instance.Info(nameof(MyUtils), "CheckCtiLink: localFile[" + localFile + "]");

                // If the md5 file is absent this await throws and the catch below logs it, so
                // neither the copy nor the shortcut step runs.
                var localMd5File = await Windows.Storage.StorageFile.GetFileFromApplicationUriAsync(new Uri("ms-appx:///cti_link/" + CPU.ToLower() + "/md5"));
                String localMd5 = await Windows.Storage.FileIO.ReadTextAsync(localMd5File);
                Logger.Instance.Info(nameof(MyUtils), "CheckCtiLink: localMd5[" + localMd5 + "]");

                String destFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\telrovel\\CTI\\cti_link.exe";
                // CalculateMD5 returns an empty string instead of throwing when a file can't be
                // read, so a missing destination gives destMd5 "" and forces the copy below. The
                // comparisons are exact string equality against lowercase hex, so the md5 file's
                // text must match that form with no extra characters.
                String computedlocalMd5 = CalculateMD5(localFile);
                String destMd5 = MyUtils.CalculateMD5(destFile);
                Logger.Instance.Info(nameof(MyUtils), $"CheckCtiLink: {localFile} MD5 localMd5[{localMd5}] / computedLocalMd5[{computedlocalMd5}]");
                Logger.Instance.Info(nameof(MyUtils), $"CheckCtiLink: {destFile} MD5 [{destMd5}]");
                // A mismatch between the stored and computed hash is only logged. The copy
                // decision below uses the stored value, not the computed one.
                if (localMd5 != computedlocalMd5)
                {
                    Logger.Instance.Info(nameof(MyUtils), "CheckCtiLink: MD5 AREN'T EQUALS, THIS IS NOT POSSIBLE !!!!");
                }
                if (File.Exists(localFile))
                {
                    if (destMd5 != localMd5)
                    {
                        Logger.Instance.Info(nameof(MyUtils), "CheckCtiLink: File doesn't not exists or the md5 has changed, copying it...");
                        // Overwrite is true so an older copy at the destination is replaced in
                        // place.
                        File.Copy(localFile, destFile, true);
                    }
                    else
                    {
                        Logger.Instance.Info(nameof(MyUtils), "CheckCtiLink: cti_link.exe is already copied, nothing to do.");
                    }
                }
                else
                {
                    Logger.Instance.Info(nameof(MyUtils), "CheckCtiLink: " + localFile + " doesn't exists !");
                }
                // Runs whether or not a copy happened. Because forceCreate is true, the shortcut
                // is rebuilt on every call, and it always points to the destination path rather
                // than the packaged file.
                MyUtils.CheckAndCreateShortcutForLink(destFile, true);
            }
            catch (Exception exc)
            {
                Logger.Instance.Error(nameof(MyUtils), "CheckCtiLink", exc);
            }
        }

        /// <summary>
        /// With forceCreate true, an existing shortcut is deleted and recreated and a missing one
        /// is created. With forceCreate false nothing is created or removed and only a log line is
        /// written. Failures inside CreateShortcut never reach this catch, because CreateShortcut
        /// logs and swallows its own exceptions.
        /// </summary>
        public static void CheckAndCreateShortcutForLink(String targetPath, bool forceCreate)
        {
            try
            {
                String myDocuments = Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
                String local = Path.Combine(myDocuments + "/CTI/", "cti_link.lnk");
                Logger.Instance.Info(nameof(MyUtils), $"CheckAndCreateShortcutForLink: shortcutPath: [{local}] - forceCreate: [{forceCreate}]");
                // Combining "Documents/CTI/" with the file name gives Documents/CTI/cti_link.lnk.
                // The folder is created first, as Save needs it.
                Directory.CreateDirectory(myDocuments + "/CTI/");
                if (!File.Exists(local) && forceCreate)
                {
                    Logger.Instance.Info(nameof(MyUtils), $"CheckAndCreateShortcutForLink: shortcut doesn't exists, creating it...");
                    CreateShortcut("cti_link", local, targetPath);
                }
                else if (File.Exists(local) && forceCreate)
                {
                    Logger.Instance.Info(nameof(MyUtils), $"CheckAndCreateShortcutForLink: shortcut exists, recreating it...");
                    File.Delete(local);
                    CreateShortcut("cti_link", local, targetPath);
                }
                else
                {
                    Logger.Instance.Info(nameof(MyUtils), $"CheckAndCreateShortcutForLink: shortcut exists, nothing to do !");
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.Error(nameof(MyUtils), nameof(CheckAndCreateShortcutForLink), exc);
            }
        }

        /// <summary>
        /// Creates a shortcut in user's desktop or start menu folder.
        /// </summary>
        /// <param name="description">Tooltip text of shortcut.</param>
        /// <param name="shortcutPath">Where the shortcut should be created.</param>
        /// <param name="targetPath">The application that will be launched.</param>
        /// <param name="iconPath">The icon of shortcut.</param>
        private static void CreateShortcut(string description, string shortcutPath, string targetPath, string iconPath = null)
        {
            Logger.Instance.Debug(nameof(MyUtils), $"CreateShortcut: description[{description}] / shortcutPath[{shortcutPath}] / targetPath[{targetPath}] / iconPath[{iconPath}]");
            try
            {
                Type t = Marshal.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")); //Windows Script Host Shell Object
                // The shell COM object is created late-bound from its CLSID and cast to the
                // interop interface. CreateShortcut on it only prepares the .lnk in memory, and
                // nothing is written to disk until Save.
                IWshRuntimeLibrary.WshShell shell = (IWshRuntimeLibrary.WshShell)Activator.CreateInstance(t);
                IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutPath);
                shortcut.Description = description;
                shortcut.TargetPath = targetPath;
                // The working directory is the target's own folder, so the launched exe starts in
                // its own directory.
                shortcut.WorkingDirectory = System.IO.Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(iconPath))
                {
                    shortcut.IconLocation = iconPath;
                }
                shortcut.Save();
            }
            catch (Exception exc)
            {
                Logger.Instance.Error(nameof(MyUtils), nameof(CreateShortcut), exc);
            }
        }

        /// <summary>
        /// Seeds the current version's container once. CreateContainer with Always opens the
        /// container if it exists or creates it empty, and an empty container is the sign that this
        /// version has not been initialised yet. A container that already holds any value is left
        /// untouched.
        /// </summary>
        public static void InitLocalSettings()
        {
            try
            {
                var actualVersion = MyUtils.GetAppVersion();
                ApplicationDataContainer localSettings = ApplicationData.Current.LocalSettings;
                localSettings.CreateContainer(actualVersion, ApplicationDataCreateDisposition.Always);
                if (localSettings.Containers.ContainsKey(actualVersion) && localSettings.Containers[actualVersion].Values.Count == 0)
                {
                    Logger.Instance.Info(nameof(MyUtils), "InitLocalSettings: LocalSettings.Containers '" + actualVersion + "' is not set, initializing and checking upgrade...");
                    // Migration runs only when the current version is exactly "1.2.3". If both
                    // 1.2.1 and 1.2.2 hold values, 1.2.1 wins because it is checked first, and
                    // 1.2.2's values are then neither copied nor deleted. Copied values keep their
                    // stored types.
                    if (actualVersion == "1.2.3" && localSettings.Containers.ContainsKey("1.2.1") && localSettings.Containers["1.2.1"].Values.Count > 0)
                    {
                        Logger.Instance.Info(nameof(MyUtils), "InitLocalSettings: LocalSettings.Containers for version '1.2.1' exists, migrating...");
                        foreach (var item in localSettings.Containers["1.2.1"].Values)
                        {
                            Logger.Instance.Debug(nameof(MyUtils), $"InitLocalSettings: Migrating AppSettings from 1.2.1 - Key: {item.Key} Value: {item.Value} in container.");
                            localSettings.Containers[actualVersion].Values[item.Key] = item.Value;
                        }
                        // After copying, the old Documents\CTI files are removed and the older
                        // containers deleted. A later start then finds the 1.2.3 container filled
                        // and skips this whole block.
                        MyUtils.CleanOldFiles();
                        localSettings.DeleteContainer("1.0.1");
                        localSettings.DeleteContainer("1.2.0");
                        localSettings.DeleteContainer("1.2.1");
                    }
                    else if (actualVersion == "1.2.3" && localSettings.Containers.ContainsKey("1.2.2") && localSettings.Containers["1.2.2"].Values.Count > 0)
                    {
                        Logger.Instance.Info(nameof(MyUtils), "InitLocalSettings: LocalSettings.Containers for version '1.2.2' exists, migrating...");
                        foreach (var item in localSettings.Containers["1.2.2"].Values)
                        {
                            Logger.Instance.Debug(nameof(MyUtils), $"InitLocalSettings: Migrating AppSettings from 1.2.2 - Key: {item.Key} Value: {item.Value} in container.");
                            localSettings.Containers[actualVersion].Values[item.Key] = item.Value;
                        }
                        // Same cleanup as the branch above, with 1.2.2's container also removed
                        // because it is the source here.
                        MyUtils.CleanOldFiles();
                        localSettings.DeleteContainer("1.0.1");
                        localSettings.DeleteContainer("1.2.0");
                        localSettings.DeleteContainer("1.2.1");
                        localSettings.DeleteContainer("1.2.2");
                    }
                    else
                    {
                        Logger.Instance.Info(nameof(MyUtils), "InitLocalSettings: LocalSettings.Containers nothing to migrate, initializing with default value...");
                        // Values from App.config appSettings are stored as strings, which is why
                        // the typed readers below also accept string values and parse them.
                        var appSettings = ConfigurationManager.AppSettings;
                        if (appSettings.Count == 0)
                        {
                            Logger.Instance.Debug(nameof(MyUtils), "InitLocalSettings: AppSettings is empty.");
                            // Returning here leaves the container empty, so the next call tries
                            // the initialisation again.
                            return;
                        }
                        foreach (string key in appSettings.AllKeys)
                        {
                            Logger.Instance.Debug(nameof(MyUtils), $"InitLocalSettings Transferring AppSettings - Key: {key} Value: {appSettings[key]} in container.");
                            localSettings.Containers[actualVersion].Values[key] = appSettings[key];
                        }
                    }
                }
                else
                {
                    Logger.Instance.Info(nameof(MyUtils), "InitLocalSettings: LocalSettings is set, nothing to do here.");
                }
            }
            catch (Exception err)
            {
                Logger.Instance.Error(nameof(MyUtils), nameof(InitLocalSettings), err);
            }
        }

        /// <summary>
        /// Removes cti_link.exe and cti.log from Documents\CTI if they are present, but keeps the
        /// folder and any cti_link.lnk, which is where CheckAndCreateShortcutForLink puts the
        /// shortcut. Errors are logged, not thrown, so InitLocalSettings still goes on to delete
        /// the old containers if a file can't be removed.
        /// </summary>
        public static void CleanOldFiles()
        {
            Logger.Instance.Debug(nameof(MyUtils), "CleanOldFiles...");
            try
            {
                String myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "\\CTI";
                Logger.Instance.Debug(nameof(MyUtils), "CleanOldFiles: Deleting old CTI files.... [" + myDocuments + "]");
                if (Directory.Exists(myDocuments))
                {
                    String ctiLink = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "\\CTI\\cti_link.exe";
                    if (File.Exists(ctiLink))
                    {
                        Logger.Instance.Debug(nameof(MyUtils), "CleanOldFiles: Deleting old cti_link.exe : " + myDocuments);
                        File.Delete(ctiLink);
                    }
                    String ctiLog = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "\\CTI\\cti.log";
                    if (File.Exists(ctiLog))
                    {
                        Logger.Instance.Debug(nameof(MyUtils), "CleanOldFiles: Deleting old CTI directory : " + myDocuments);
                        File.Delete(ctiLog);
                    }
                }
            }
            catch (Exception err)
            {
                Logger.Instance.Error(nameof(MyUtils), nameof(CleanOldFiles), err);
            }
        }

        /// <summary>
        /// Logs every key and value of the given version's container at debug level. An unknown
        /// version logs nothing.
        /// </summary>
        public static void DisplayAllSettings(String appVersion)
        {
            try
            {
                ApplicationDataContainer localSettings = Windows.Storage.ApplicationData.Current.LocalSettings;
                if (localSettings.Containers.ContainsKey(appVersion))
                {
                    foreach (var item in localSettings.Containers[appVersion].Values)
                    {
                        Logger.Instance.Debug(nameof(MyUtils), $"DisplayAllSettings LocalSettings.Containers[{appVersion}]: {item.Key} Value: {item.Value}");
                    }
                }
            }
            catch (ConfigurationErrorsException err)
            {
                Logger.Instance.Error(nameof(MyUtils), nameof(DisplayAllSettings), err);
            }
            catch (Exception err)
            {
                Logger.Instance.Error(nameof(MyUtils), nameof(DisplayAllSettings), err);
            }
        }

        /// <summary>
        /// Returns null when the container or the key is missing. It also returns null when the
        /// stored value is not a string, since the cast then throws and is caught.
        /// </summary>
        public static String ReadSettingAsString(string key)
        {
            try
            {
                String actualVersion = MyUtils.GetAppVersion();
                ApplicationDataContainer localSettings = Windows.Storage.ApplicationData.Current.LocalSettings;
                if (localSettings.Containers.ContainsKey(actualVersion) && localSettings.Containers[actualVersion].Values.ContainsKey(key))
                {
                    return (String)localSettings.Containers[actualVersion].Values[key];
                }
            }
            catch (ConfigurationErrorsException err)
            {
                Logger.Instance.Error(nameof(MyUtils), nameof(ReadSettingAsString), err);
            }
            catch (Exception err)
            {
                Logger.Instance.Error(nameof(MyUtils), nameof(ReadSettingAsString), err);
            }
            return null;
        }
        /// <summary>
        /// Widens Double, Int32, Single and long values to double, in that order of checks, and
        /// parses strings. For example, the App.config string "1.5" returns 1.5 and a stored Int32
        /// 7 returns 7.0. Any other stored type, a missing key, or an unparsable string such as
        /// "abc" yields null.
        /// </summary>
        public static Double? ReadSettingAsDouble(string key)
        {
            try
            {
                String actualVersion = MyUtils.GetAppVersion();
                ApplicationDataContainer localSettings = Windows.Storage.ApplicationData.Current.LocalSettings;
                if (localSettings.Containers.ContainsKey(actualVersion) && localSettings.Containers[actualVersion].Values.ContainsKey(key))
                {
                    object value = localSettings.Containers[actualVersion].Values[key];
                    if (value is Double)
                    {
                        return (Double)value;
                    }
                    if (value is Int32)
                    {
                        return (Int32)value;
                    }
                    if (value is Single)
                    {
                        return (Single)value;
                    }
                    if (value is long)
                    {
                        return (long)value;
                    }
                    if (value is string)
                    {
                        // Parses with the invariant culture, as App.config writes "1.5" whatever the
                        // system's decimal separator.
                        return Convert.ToDouble((String)value, System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }
            catch (ConfigurationErrorsException err)
            {
                Logger.Instance.Error(nameof(MyUtils), nameof(ReadSettingAsDouble), err);
            }
            catch (Exception err)
            {
                Logger.Instance.Error(nameof(MyUtils), nameof(ReadSettingAsDouble), err);
            }
            return null;
        }
        /// <summary>
        /// Accepts a stored Boolean, or a string that Convert.ToBoolean understands, which is
        /// "True" or "False" in any letter case. A string like "1" throws FormatException, which is
        /// logged, and the result is null.
        /// </summary>
        public static Boolean? ReadSettingAsBool(string key)
        {
            try
            {
                String actualVersion = MyUtils.GetAppVersion();
                ApplicationDataContainer localSettings = Windows.Storage.ApplicationData.Current.LocalSettings;
                if (localSettings.Containers.ContainsKey(actualVersion) && localSettings.Containers[actualVersion].Values.ContainsKey(key))
                {
                    object value = localSettings.Containers[actualVersion].Values[key];
                    if (value is Boolean)
                    {
                        return (Boolean)value;
                    }
                    if (value is string)
                    {
                        return Convert.ToBoolean((String)value);
                    }
                }
            }
            catch (ConfigurationErrorsException err)
            {
                Logger.Instance.Error(nameof(MyUtils), nameof(ReadSettingAsBool), err);
            }
            catch (Exception err)
            {
                Logger.Instance.Error(nameof(MyUtils), nameof(ReadSettingAsBool), err);
            }
            return null;
        }

        /// <summary>
        /// Writes into the current version's container only if it exists. The result is true
        /// whenever no exception is thrown, even if the container was missing and nothing was
        /// stored.
        /// </summary>
        public static Boolean AddUpdateAppSettings(string key, object value)
        {
            try
            {
                String actualVersion = MyUtils.GetAppVersion();
                ApplicationDataContainer localSettings = Windows.Storage.ApplicationData.Current.LocalSettings;
                if (localSettings.Containers.ContainsKey(actualVersion))
                {
                    localSettings.Containers[actualVersion].Values[key] = value;
                }
                return true;
            }
            catch (ConfigurationErrorsException err)
            {
                Logger.Instance.Error(nameof(MyUtils), nameof(AddUpdateAppSettings), err);
            }
            catch (Exception err)
            {
                Logger.Instance.Error(nameof(MyUtils), nameof(AddUpdateAppSettings), err);
            }
            return false;
        }
        /// <summary>
        /// Concatenates the first three dot-separated parts and parses them as one integer: "1.2.3"
        /// gives 123 and "1.10.0" gives 1100. Parts after the third are ignored, and an empty or
        /// whitespace-only string returns 0. Input with fewer than three parts makes the indexing
        /// throw, and this method catches nothing.
        /// </summary>
        public static int ConvertToInt(String version)
        {
            version = version.Trim();
            if (!string.IsNullOrEmpty(version))
            {
                String digits = "";
                String[] pieces = version.Split(".");
                for (int i = 0; i < 3; i++)
                {
                    digits += pieces[i];
                }

                return Int32.Parse(digits);
            }
            return 0;
        }

        /// <summary>
        /// Picks the unit as the floor of the base-1024 logarithm of the magnitude, then rounds to
        /// one decimal. For example, 1536 gives place 1 and "1.5KB", 1048576 gives "1MB", and -2048
        /// keeps its sign as "-2KB". Zero is handled first because its logarithm is negative
        /// infinity.
        /// </summary>
        public static string BytesToString(long byteCount)
        {
            string[] suf = { "B", "KB", "MB", "GB", "TB", "PB", "EB" }; //Longs run out around EB
            if (byteCount == 0)
                return "0" + suf[0];
            long bytes = Math.Abs(byteCount);
            int place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
            double num = Math.Round(bytes / Math.Pow(1024, place), 1);
            return (Math.Sign(byteCount) * num).ToString() + suf[place];
        }

        /// <summary>
        /// Returns the hash as 32 lowercase hex characters, with the dashes from BitConverter
        /// removed. If the file can't be opened or read it returns an empty string, and
        /// CheckCtiLinkAsync relies on that empty result to treat a missing file as changed.
        /// </summary>
        public static string CalculateMD5(string filename)
        {
            try
            {
                using var md5 = MD5.Create();
                using var stream = File.OpenRead(filename);
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
            catch (Exception err)
            {
                Logger.Instance.Error(nameof(MyUtils), nameof(CalculateMD5), err);
            }
            return "";
        }

        /// <summary>
        /// Unions every display's position and resolution into one bounding rectangle. Because it
        /// starts from a zero-sized rectangle at the origin, the result always includes the point
        /// (0,0). Two 1920x1080 screens at (0,0) and (1920,0) give (0,0,3840,1080).
        /// </summary>
        public static Rect GetWorkingArea(bool real)
        {
            Rect extent = new Rect(0, 0, 0, 0);
            foreach (Display display in Display.GetDisplays())
            {
                Rect screenExtent = new Rect(display.CurrentSetting.Position.X, display.CurrentSetting.Position.Y, display.CurrentSetting.Resolution.Width, display.CurrentSetting.Resolution.Height);
                extent.Union(screenExtent);
            }
            if (!real)
            {
                // With real false, the origin moves up and left by 10 while width and height each
                // grow by 10, so the right and bottom edges stay where they were. The example
                // above becomes (-10,-10,3850,1090).
                extent.X -= 10;
                extent.Y -= 10;
                extent.Width += 10;
                extent.Height += 10;
            }
            return extent;
        }

        /// <summary>
        /// Matches by process name without the .exe extension, as GetProcessesByName expects. If
        /// the lookup throws, the error is logged and true is returned, so callers treat an unknown
        /// state as running.
        /// </summary>
        public static bool IsProcessRunning(String processName)
        {
            try
            {
                return (Process.GetProcessesByName(processName).Length > 0);
            }
            catch (Exception err)
            {
                Logger.Instance.Error(nameof(MyUtils), nameof(IsProcessRunning), err);
            }
            return true;
        }
    }
}
