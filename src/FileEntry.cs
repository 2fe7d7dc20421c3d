namespace Dorteria
{
    /// <summary>
    /// One file of the manifest. A zip entry unpacks into the folder Dest; Folder is its top folder.
    /// </summary>
    class FileEntry
    {
        public string Key, Dest, Url, Sha256, Edition, Title, Folder;
        public long Size;
        public bool IsZip;
    }
}
