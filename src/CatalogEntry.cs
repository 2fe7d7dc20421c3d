using System.Collections.Generic;

namespace Dorteria
{
    /// <summary>An optional add-on package the server offers.</summary>
    class CatalogEntry
    {
        public string Id, Title, Notes, Url, Sha256;
        public long Size;
        public List<string> Requires, Folders;
    }
}
