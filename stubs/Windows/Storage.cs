// Stand-in for the Windows runtime's Windows.Storage members that the logic layer calls; compiled
// into the tests only. The local settings are kept in memory; ms-appx:/// files are read from the
// folder of the binaries, where the package's files are on Windows.
namespace Windows.Storage
{
    public enum ApplicationDataCreateDisposition
    {
        Always,
        Existing,
    }

    public class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public ApplicationDataContainer LocalSettings { get; } = new ApplicationDataContainer();
    }

    public class ApplicationDataContainer
    {
        private readonly Dictionary<string, ApplicationDataContainer> _containers = new();

        public IReadOnlyDictionary<string, ApplicationDataContainer> Containers => _containers;

        /// <summary>
        /// Any object is accepted here, whereas Windows settings take only Windows runtime data
        /// types and limit the size of each value.
        /// </summary>
        public IDictionary<string, object?> Values { get; } = new Dictionary<string, object?>();

        public ApplicationDataContainer CreateContainer(string name, ApplicationDataCreateDisposition disposition)
        {
            if (!_containers.TryGetValue(name, out ApplicationDataContainer? container))
            {
                if (disposition == ApplicationDataCreateDisposition.Existing)
                {
                    throw new InvalidOperationException($"No container {name}");
                }
                container = _containers[name] = new ApplicationDataContainer();
            }
            return container;
        }

        public void DeleteContainer(string name)
        {
            _containers.Remove(name);
        }
    }

    public class StorageFolder
    {
        public StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class StorageFile
    {
        private StorageFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public static Task<StorageFile> GetFileFromApplicationUriAsync(Uri uri)
        {
            string path = global::System.IO.Path.Combine(AppContext.BaseDirectory, uri.AbsolutePath.TrimStart('/'));
            if (uri.Scheme != "ms-appx" || !File.Exists(path))
            {
                throw new FileNotFoundException("No such package file", uri.ToString());
            }
            return Task.FromResult(new StorageFile(path));
        }
    }

    public static class FileIO
    {
        public static Task<string> ReadTextAsync(StorageFile file)
        {
            return File.ReadAllTextAsync(file.Path);
        }
    }
}
