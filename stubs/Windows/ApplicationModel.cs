// Stand-in for the Windows runtime's package identity, resources and clipboard members that the
// logic layer calls; compiled into the tests only. The version is read from the
// Package.appxmanifest beside the binaries, the strings from Strings/en-us/Resources.resw beside
// them, and the clipboard is kept in memory.
using System.Xml.Linq;
using Windows.Storage;

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    public class PackageId
    {
        public PackageVersion Version { get; init; }
    }

    public class Package
    {
        private static readonly Lazy<Package> _current = new(() =>
        {
            XDocument manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Package.appxmanifest"));
            string version = manifest.Descendants().First(e => e.Name.LocalName == "Identity").Attribute("Version")!.Value;
            ushort[] parts = version.Split('.').Select(ushort.Parse).ToArray();
            return new Package
            {
                Id = new PackageId { Version = new PackageVersion { Major = parts[0], Minor = parts[1], Build = parts[2], Revision = parts[3] } },
                InstalledLocation = new StorageFolder(AppContext.BaseDirectory.TrimEnd('/')),
            };
        });

        public static Package Current => _current.Value;

        public PackageId Id { get; private init; } = new PackageId();

        public StorageFolder InstalledLocation { get; private init; } = new StorageFolder("");
    }
}

namespace Windows.ApplicationModel.Resources
{
    public class ResourceLoader
    {
        private readonly Dictionary<string, string> _strings;

        /// <summary>
        /// Always reads en-us here, whereas Windows picks the resources matching the user's
        /// languages.
        /// </summary>
        public ResourceLoader()
        {
            XDocument resw = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Strings", "en-us", "Resources.resw"));
            _strings = resw.Root!.Elements("data").ToDictionary(d => d.Attribute("name")!.Value, d => d.Element("value")?.Value ?? "");
        }

        public string GetString(string resource)
        {
            // As on Windows, a missing key gives an empty string.
            return _strings.TryGetValue(resource, out string? value) ? value : "";
        }
    }
}

namespace Windows.ApplicationModel.DataTransfer
{
    public class DataPackage
    {
        internal string? Text;

        public void SetText(string value)
        {
            Text = value;
        }
    }

    public class DataPackageView
    {
        private readonly string? _text;

        internal DataPackageView(string? text)
        {
            _text = text;
        }

        public Task<string> GetTextAsync()
        {
            return _text == null ? throw new InvalidOperationException("The clipboard holds no text") : Task.FromResult(_text);
        }
    }

    public static class Clipboard
    {
        private static DataPackage? _content;

        public static void SetContent(DataPackage content)
        {
            _content = content;
        }

        /// <summary>
        /// Empty here; on Windows, Flush keeps the content on the clipboard after the app exits.
        /// </summary>
        public static void Flush()
        {
        }

        public static DataPackageView GetContent()
        {
            return new DataPackageView(_content?.Text);
        }
    }
}

// Imported by MyUtils and ShortcutUtils without being used.
namespace Windows.ApplicationModel.Calls
{
    internal static class UnusedNamespace
    {
    }
}

namespace WinRT
{
    internal static class UnusedNamespace
    {
    }
}
