/*
 * One enumerated USB instance and its driver, which JLinkUsbDriver checks for binding.
 */
namespace SeggerManager.Helpers;

internal sealed record JLinkUsbDevice(
    string InstanceId,
    string Service,
    string Provider,
    string Version,
    string Inf,
    uint ProblemCode);
