namespace FileSyncClient.Services
{
    /// <summary>A name shown in the list and the folder it stands for.</summary>
    public class SpaceFolder
    {
        /// <summary>
        /// Both start as empty strings, never null.
        /// </summary>
        public string Name { get; set; } = "";
        public string Folder { get; set; } = "";
    }
}
