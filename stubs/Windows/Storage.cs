// Stand-in for the Windows app model's Windows.Storage.ApplicationData, which these machines lack:
// the package's LocalState folder, <LocalApplicationData>/Packages/<package name>/LocalState.
using Windows.ApplicationModel;

namespace Windows.Storage
{
    public sealed class ApplicationData
    {
        public static ApplicationData Current => new ApplicationData();

        public StorageFolder LocalFolder
        {
            get
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Packages", Package.Current.Id.Name, "LocalState");
                Directory.CreateDirectory(path);
                return new StorageFolder(path);
            }
        }
    }

    public sealed class StorageFolder
    {
        internal StorageFolder(string path) { Path = path; }

        public string Path { get; }
    }
}
