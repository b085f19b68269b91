/*
 * Defines a firmware source with a priority, a kind and a location, which lists devices and loads
 * a given firmware asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MideVioronics.TinyCLR.Config
{
    public interface IFirmwareSource
    {
        int Priority { get; }
        FirmwareSourceType Type { get; }
        string Location { get; }
        Task<IReadOnlyCollection<Device>> GetDevicesAsync();
        Task<LoadResult> LoadAsync(Firmware firmware);
    }
}
