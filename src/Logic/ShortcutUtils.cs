/*
 * Reads the 3CX desktop app's keyboard-shortcut configuration out of its main log and stores it as
 * JSON in the app settings. It also looks shortcuts up again by id and replays them, or a Ctrl+V
 * paste, as synthetic keystrokes, and puts text on the clipboard. Parsing runs regex extraction,
 * then JSON repair, then deserialization, then a write to settings. Each read or write goes
 * through the single "3cx_shortcuts" setting, so whatever the parser last saved is what
 * GetShortcutFromId and SimulateShortcut see.
 */
using cti_win.Sources.Datas;
using cti_win.Sources.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using WindowsInput;
using WinRT;

namespace cti_win.Sources.Logic
{
    public class ShortcutUtils
    {
        /// <summary>
        /// Outcome of Parse3CXLogAndStoreShortcutDataAsync; SHORTCUT_UNKNOWN_ERROR also covers a
        /// failed settings write and any exception, not only unexpected states.
        /// </summary>
        public enum Parse3CXLogAndStoreShortcutResultEnum
        {
            SHORTCUT_DATA_NOT_FOUND,
            SHORTCUT_LOG_NOT_FOUND,
            SHORTCUT_LOG_EMPTY,
            SHORTCUT_SAVED,
            SHORTCUT_UNKNOWN_ERROR
        }

        /// <summary>
        /// Matches a brace-wrapped block containing "shortcuts: [" up to the next "}", whitespace,
        /// "]", whitespace, "}" sequence; the lazy ".*?" plus Singleline lets one match span
        /// several log lines but stop at the first closing shape.
        /// </summary>
        private static readonly string pattern = "{\\s+shortcuts: \\[.*?\\}\\s+\\]\\s+\\}";

        /// <summary>
        /// Relative to the roaming ApplicationData folder; the leading backslash is needed because
        /// it is joined by plain string concatenation.
        /// </summary>
        private static readonly string mainLog = @"\3CXDesktopApp\logs\main.log";

        /// <summary>
        /// Deserializes the stored settings on every call and returns the first entry whose Id
        /// compares equal to id, or null when nothing is stored, the data cannot be read, or no
        /// entry matches.
        /// </summary>
        public static Shortcut? GetShortcutFromId(string id)
        {
            ShortcutsData? shortcutsData = ReadShortcutDataFromSettings();
            if(shortcutsData != null && shortcutsData.Shortcuts != null)
            {
                foreach (Shortcut shortcut in shortcutsData.Shortcuts)
                {
                    if(shortcut != null && shortcut.Id.CompareTo(id) == 0)
                    {
                        return shortcut;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true only after the keystroke was sent; every failure returns false with a short
        /// reason in message, and a null or disabled shortcut reports "Unknown error".
        /// </summary>
        public static bool SimulateShortcut(Shortcut? shortcut, out string message)
        {
            try
            {
                if (shortcut == null || !shortcut.Enabled)
                {
                    message = "Unknown error";
                    return false;
                }
                Logger.Instance.Debug("ShortcutUtils", $"SimulateShortcut : simulating shortcut[{shortcut.ToStringForTextBox()}]...");

                // The From3CX flag is passed so the mapper can interpret key names taken from the
                // 3CX log differently from ones defined locally.
                VirtualKey? virtualKey = VirtualKeyMapper.GetVirtualKeyFromString(shortcut.InputKey, shortcut.From3CX);

                if (virtualKey != null)
                {
                    Logger.Instance.Debug("ShortcutUtils", $"SimulateShortcut : found virtualKey[{virtualKey}]");

                    // Modifiers are collected in Control, Alt, Shift order; with none set the key
                    // is sent unmodified.
                    List<VirtualKeyCode> modifiers = new List<VirtualKeyCode>();
                    if(shortcut.CommandOrControl)
                    {
                        modifiers.Add(VirtualKeyCode.CONTROL);
                    }
                    if(shortcut.Alt)
                    {
                        // MENU is the Windows virtual-key code for the Alt key.
                        modifiers.Add(VirtualKeyCode.MENU);
                    }
                    if(shortcut.Shift)
                    {
                        modifiers.Add(VirtualKeyCode.SHIFT);
                    }

                    VirtualKeyCode? vkc = VirtualKeyMapper.ToVirtualKeyCode(virtualKey);
                    if(vkc != null)
                    {
                        Logger.Instance.Debug("ShortcutUtils", $"SimulateShortcut : found virtualKeyCode[{vkc}]");
                        var inputSimulator = new InputSimulator();
                        // Holds all modifiers down, presses and releases the key, then releases
                        // the modifiers, so Ctrl+Shift+K becomes one combined chord.
                        inputSimulator.Keyboard.ModifiedKeyStroke(modifiers, vkc.Value);
                        message = "";
                        return true;
                    } else
                    {
                        Logger.Instance.Debug("ShortcutUtils", $"SimulateShortcut : can't found virtualKeyCode");
                        message = "Can't found virtualKeyCode";
                        return false;
                    }
                }
                else
                {
                    Logger.Instance.Debug("ShortcutUtils", $"SimulateShortcut : can't found virtualKey");
                    message = "Can't found virtualKey";
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ShortcutUtils", "SimulateShortcut", ex);
            }
            message = "Unknown error";
            return false;
        }

        /// <summary>
        /// Sends Ctrl+V to whatever window has focus, typically after CopyToClipboard has placed
        /// the text.
        /// </summary>
        public static bool SimulatePaste(out string message)
        {
            try
            {
                Logger.Instance.Debug("ShortcutUtils", $"SimulatePaste...");

                var inputSimulator = new InputSimulator();
                inputSimulator.Keyboard.ModifiedKeyStroke(VirtualKeyCode.CONTROL, VirtualKeyCode.VK_V);

                message = "";
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ShortcutUtils", "SimulatePaste", ex);
            }
            message = "Unknown error";
            return false;
        }

        /// <summary>
        /// Returns false and logs when the clipboard cannot be set, for example when another
        /// process holds it.
        /// </summary>
        public static bool CopyToClipboard(string text)
        {
            Logger.Instance.Debug("ShortcutUtils", $"CopyToClipboard: " + text);
            try
            {
                var dataPackage = new DataPackage();
                dataPackage.SetText(text);
                Clipboard.SetContent(dataPackage);
                // Flush makes the content stay on the clipboard after this app closes, instead of
                // being rendered on demand.
                Clipboard.Flush();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ShortcutUtils", "CopyToClipboard", ex);
            }
            return false;
        }

        /// <summary>
        /// Never throws: each path ends in one of the enum values, with exceptions logged and
        /// mapped to SHORTCUT_UNKNOWN_ERROR.
        /// </summary>
        public static async Task<Parse3CXLogAndStoreShortcutResultEnum> Parse3CXLogAndStoreShortcutDataAsync()
        {
            try
            {
                string absoluteFilename = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + mainLog;
                Logger.Instance.Debug("ShortcutUtils", $"Parse3CXLogAndStoreShortcutDataAsync : checking if file " + absoluteFilename +" exists...");

                if (File.Exists(absoluteFilename))
                {
                    Logger.Instance.Debug("ShortcutUtils", "Parse3CXLogAndStoreShortcutDataAsync : log file found, searching shortcut configuration...");

                    // Reads the whole log into memory, since the regex has to run across line
                    // boundaries.
                    string logContent = await File.ReadAllTextAsync(absoluteFilename);
                    if(!string.IsNullOrEmpty(logContent))
                    {
                        RegexOptions regexOptions = RegexOptions.Multiline | RegexOptions.Singleline;
                        MatchCollection matches = Regex.Matches(logContent, pattern, regexOptions);

                        if (matches.Count > 0)
                        {
                            Logger.Instance.Debug("ShortcutUtils", $"Parse3CXLogAndStoreShortcutDataAsync : found {matches.Count} shortcut configuration(s)");
                            try
                            {
                                // Several configurations can appear in the log; the one nearest
                                // the end of the file is used.
                                string json = ConvertToJsonValidFormat(matches.Last().Value);
                                Logger.Instance.Debug("ShortcutUtils", "Parse3CXLogAndStoreShortcutDataAsync : JSON : " + json);

                                ShortcutsData? sd = JSONToShortcutData(json);
                                if (sd == null)
                                {
                                    Logger.Instance.Debug("ShortcutUtils", "Parse3CXLogAndStoreShortcutDataAsync : ShortcutData not found");
                                    return Parse3CXLogAndStoreShortcutResultEnum.SHORTCUT_DATA_NOT_FOUND;
                                }

                                // Marks the data as coming straight from 3CX and flags every
                                // shortcut From3CX, which SimulateShortcut later passes to the key
                                // mapper.
                                sd.ModifiedByCTI = false;
                                if (sd.Shortcuts != null && sd.Shortcuts.Count > 0)
                                {
                                    foreach (Shortcut shortcut in sd.Shortcuts)
                                    {
                                        shortcut.From3CX = true;
                                    }
                                }
                                Logger.Instance.Debug("ShortcutUtils", $"Parse3CXLogAndStoreShortcutDataAsync : ShortcutsData {(sd.Shortcuts!=null?sd.Shortcuts.Count:0)}");
                                // A failed write falls out of both if blocks and ends as
                                // SHORTCUT_UNKNOWN_ERROR.
                                if (WriteShortcutDataIntoSettings(sd))
                                {
                                    Logger.Instance.Debug("ShortcutUtils", "Parse3CXLogAndStoreShortcutDataAsync : ShortcutData saved !");
                                    return Parse3CXLogAndStoreShortcutResultEnum.SHORTCUT_SAVED;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Instance.Error("ShortcutUtils", "Parse3CXLogAndStoreShortcutDataAsync", ex);
                            }
                        } else
                        {
                            Logger.Instance.Debug("ShortcutUtils", "Parse3CXLogAndStoreShortcutDataAsync : ShortcutData not found");
                            return Parse3CXLogAndStoreShortcutResultEnum.SHORTCUT_DATA_NOT_FOUND;
                        }
                    } else
                    {
                        Logger.Instance.Debug("ShortcutUtils", "Parse3CXLogAndStoreShortcutDataAsync : log file is empty, maybe 3CX is not installed");
                        return Parse3CXLogAndStoreShortcutResultEnum.SHORTCUT_LOG_EMPTY;
                    }
                } else
                {
                    Logger.Instance.Debug("ShortcutUtils", "Parse3CXLogAndStoreShortcutDataAsync : log file not found, maybe 3CX is not installed");
                    return Parse3CXLogAndStoreShortcutResultEnum.SHORTCUT_LOG_NOT_FOUND;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ShortcutUtils", "Parse3CXLogAndStoreShortcutDataAsync", ex);
            }
            return Parse3CXLogAndStoreShortcutResultEnum.SHORTCUT_UNKNOWN_ERROR;
        }

        /// <summary>
        /// Turns the JavaScript-style object from the log into JSON in three passes: single quotes
        /// become double quotes, adjacent objects "} {" get a separating comma, and each bare word
        /// followed by a colon is quoted. For example "{ id: 'a' } { id: 'b' }" becomes "{ "id":
        /// "a" },{ "id": "b" }".
        /// </summary>
        private static string ConvertToJsonValidFormat(string input)
        {
            return Regex.Replace(Regex.Replace(input.Replace("\'", "\""), @"}\s*{", "},{"), @"(\w+):", "\"$1\":");
        }

        /// <summary>
        /// Returns null for null or empty input and for malformed JSON, logging the exception in
        /// the latter case.
        /// </summary>
        public static ShortcutsData? JSONToShortcutData(string json)
        {
            try
            {
                if (!string.IsNullOrEmpty(json))
                {
                    // Case-insensitive names let lower-case keys such as "shortcuts" bind to the
                    // ShortcutsData properties; the ignore condition only matters when
                    // serializing.
                    JsonSerializerOptions options = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                    };
                    return JsonSerializer.Deserialize<ShortcutsData>(json, options);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ShortcutUtils", "JSONToShortcutData:", ex);
            }
            return null;
        }

        /// <summary>
        /// Returns null when the setting is absent, empty or not valid JSON; callers treat that the
        /// same as having no shortcuts.
        /// </summary>
        public static ShortcutsData? ReadShortcutDataFromSettings()
        {
            try
            {
                string shortcutsAsString = MyUtils.ReadSettingAsString("3cx_shortcuts");
                if (!string.IsNullOrEmpty(shortcutsAsString))
                {
                    JsonSerializerOptions options = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                    };
                    return JsonSerializer.Deserialize<ShortcutsData>(shortcutsAsString, options);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ShortcutUtils", "ReadShortcutDataFromSettings:", ex);
            }
            return null;
        }

        /// <summary>
        /// Returns true only when a non-null object serialized to non-empty JSON and MyUtils
        /// accepted the setting update.
        /// </summary>
        public static bool WriteShortcutDataIntoSettings(ShortcutsData? shortcutsData)
        {
            try
            {
                if (shortcutsData != null)
                {
                    // Uses the same options as the readers; WhenWritingNull leaves null properties
                    // out of the stored JSON.
                    JsonSerializerOptions options = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                    };
                    var json = JsonSerializer.Serialize(shortcutsData, options);
                    if(!string.IsNullOrEmpty(json))
                    {
                        if (MyUtils.AddUpdateAppSettings("3cx_shortcuts", json))
                        {
                            return true;
                        }
                    }
                    
                }

            } catch (Exception ex)
            {
                Logger.Instance.Error("ShortcutUtils", "WriteShortcutDataIntoSettings:", ex);
            }
            return false;
        }
    }
}
