namespace Service_Manager.Core
{
    /// <summary>
    /// One entry of a device's folder listing: a folder's name ends in "/"; FileSize is -1 where
    /// the device sent no size.
    /// </summary>
    public class FolderModule
    {
        public string Name { get; set; }

        public string Path { get; set; }

        public int FileSize { get; set; }
    }
}
