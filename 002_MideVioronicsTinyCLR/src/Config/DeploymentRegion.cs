namespace MideVioronics.TinyCLR.Config
{
    /// <summary>
    /// One storage region of the board's deployment map.
    /// </summary>
    public sealed class DeploymentRegion
    {
        public DeploymentRegion(uint address, uint sectorSize, uint sectorCount, bool secure, byte eraseWord)
        {
            Address = address;
            SectorSize = sectorSize;
            SectorCount = sectorCount;
            IsSecured = secure;
            EraseWord = eraseWord;
        }

        public uint Address { get; }
        public uint SectorSize { get; }
        public uint SectorCount { get; }
        public bool IsSecured { get; }
        public byte EraseWord { get; }
    }
}
