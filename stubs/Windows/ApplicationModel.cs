// Stand-in for the Windows app model's Windows.ApplicationModel.Package (MSIX package identity),
// which these machines lack. An installed MSIX package has AppxManifest.xml beside its program:
// Package.Current reads it there, and without one throws as an unpackaged process gets.
using System.Xml.Linq;

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        private Package(PackageId id) { Id = id; }

        public PackageId Id { get; }

        public static Package Current
        {
            get
            {
                string manifest = Path.Combine(AppContext.BaseDirectory, "AppxManifest.xml");
                if (!File.Exists(manifest))
                    throw new InvalidOperationException("The process has no package identity.");
                XElement identity = XDocument.Load(manifest).Descendants().First(e => e.Name.LocalName == "Identity");
                return new Package(new PackageId((string)identity.Attribute("Name"), System.Version.Parse((string)identity.Attribute("Version"))));
            }
        }
    }

    public sealed class PackageId
    {
        internal PackageId(string name, System.Version version)
        {
            Name = name;
            Version = new PackageVersion
            {
                Major = (ushort)version.Major,
                Minor = (ushort)version.Minor,
                Build = (ushort)version.Build,
                Revision = (ushort)version.Revision
            };
        }

        public string Name { get; }
        public PackageVersion Version { get; }
    }

    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }
}
