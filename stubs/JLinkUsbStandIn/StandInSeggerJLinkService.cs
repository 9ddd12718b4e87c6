// Stand-in seams for the Windows USB driver layer, which this machine does not have: a J-Link
// service whose probes run the project's own JLinkUsbDriver over StandInJLinkUsbDriverApi instead
// of WindowsJLinkUsbDriverApi. Everything else is the project's SeggerJLinkService and SeggerJLinkProbe.
using SeggerManager.Devices;
using SeggerManager.Helpers;
using SeggerManager.Models;
using SeggerManager.Services;
using SeggerManager.Settings;

namespace JLinkUsbStandIn;

public class StandInSeggerJLinkService(IEnumerable<AttachedJLinkProbe> attachedProbes) : SeggerJLinkService
{
    private readonly StandInJLinkUsbDriverApi _api = new(attachedProbes);

    protected override SeggerJLinkProbe CreateProbe(SeggerJLinkDescriptor descriptor)
        => new StandInSeggerJLinkProbe(descriptor, JLinkProSettings.Load(), this._api);
}

public class StandInSeggerJLinkProbe : SeggerJLinkProbe
{
    private readonly SeggerJLinkDescriptor _descriptor;
    private readonly JLinkProSettings _settings;
    private readonly IJLinkUsbDriverApi _api;

    internal StandInSeggerJLinkProbe(SeggerJLinkDescriptor descriptor, JLinkProSettings settings, IJLinkUsbDriverApi api) : base(descriptor, settings)
    {
        this._descriptor = descriptor;
        this._settings = settings;
        this._api = api;
    }

    protected override Task<string> PrepareUsbDriverAsync(bool allowReplacement, CancellationToken cancellationToken)
        => new JLinkUsbDriver(this._api).EnsureAsync(this._descriptor, this._settings, cancellationToken, allowReplacement);
}
