namespace MideVioronics.TinyCLR.Config
{
    /// <summary>
    /// One storage region of the board's deployment map (the erase word it is made with is not kept: nothing reads it).
    /// </summary>
    public sealed class DeploymentRegion
    {
        public DeploymentRegion(uint address, uint sectorSize, uint sectorCount, bool secure, byte eraseWord)
        {
            Address = address;
            SectorSize = sectorSize;
            SectorCount = sectorCount;
            IsSecured = secure;
        }

        public uint Address { get; }
        public uint SectorSize { get; }
        public uint SectorCount { get; }
        public bool IsSecured { get; }
    }
}
