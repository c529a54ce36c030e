// Stand-in for the outside catalog library, which can't be had here. A catalog is written as text:
// its attributes, then each member's original path, content hash (SHA-1 for Version1, SHA-256 for
// Version2), page-hash flag and attributes. It is not a signed catalog.
namespace Microsoft.UniversalStore.HardwareWorkflow.Catalogs
{
    using System;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    public enum CatalogVersion
    {
        Version1,
        Version2
    }

    public class CatalogAttributeInfo
    {
        public CatalogAttributeInfo(string id, string value)
        {
            Id = id;
            Value = value;
        }

        public string Id { get; private set; }

        public string Value { get; private set; }
    }

    public class CatalogFileInfo
    {
        /// <summary>
        /// A member whose content is read from path and which is listed under originalPath.
        /// </summary>
        public CatalogFileInfo(string path, string originalPath)
        {
            Path = path;
            OriginalPath = originalPath;
            Attributes = new Collection<CatalogAttributeInfo>();
        }

        public string Path { get; private set; }

        public string OriginalPath { get; private set; }

        public Collection<CatalogAttributeInfo> Attributes { get; private set; }

        public bool PageHashes { get; set; }
    }

    public class CatalogInfo
    {
        private readonly string _path;
        private readonly CatalogVersion _version;
        private readonly bool _append;

        private CatalogInfo(string path, CatalogVersion version, bool append)
        {
            _path = path;
            _version = version;
            _append = append;
            Attributes = new Collection<CatalogAttributeInfo>();
            Files = new Collection<CatalogFileInfo>();
        }

        public Collection<CatalogAttributeInfo> Attributes { get; private set; }

        public Collection<CatalogFileInfo> Files { get; private set; }

        /// <summary>
        /// A catalog to be written at path by Close; it replaces any file there unless append is set.
        /// </summary>
        public static CatalogInfo Create(string path, CatalogVersion version, bool append)
        {
            return new CatalogInfo(path, version, append);
        }

        public void Close()
        {
            var text = new StringBuilder();
            text.AppendLine("Catalog " + _version);
            foreach (var attribute in Attributes)
            {
                text.AppendLine("Attribute " + attribute.Id + "=" + attribute.Value);
            }

            foreach (var file in Files)
            {
                using (var hasher = _version == CatalogVersion.Version1 ? (HashAlgorithm)SHA1.Create() : SHA256.Create())
                using (var stream = File.OpenRead(file.Path))
                {
                    text.AppendLine("Member " + file.OriginalPath);
                    text.AppendLine("  Hash " + (_version == CatalogVersion.Version1 ? "SHA1 " : "SHA256 ") + Convert.ToHexString(hasher.ComputeHash(stream)).ToLowerInvariant());
                }

                text.AppendLine("  PageHashes " + file.PageHashes);
                foreach (var attribute in file.Attributes)
                {
                    text.AppendLine("  Attribute " + attribute.Id + "=" + attribute.Value);
                }
            }

            if (_append)
            {
                File.AppendAllText(_path, text.ToString());
            }
            else
            {
                File.WriteAllText(_path, text.ToString());
            }
        }
    }
}
