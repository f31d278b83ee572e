namespace DaldaDor
{
    /// <summary>
    /// Describes one asset to replace and the files it is read from and written to.
    /// </summary>
    public class AssetReplaceInfo
    {
        public string AssetName;
        public string ResourcesFile;
        public string RawDatFile;
        public string Unity3DBundle;
        public int pathIdLineNum;
        public bool isReqPathID;
    }
}
