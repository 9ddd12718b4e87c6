/*
 * Pairs an address with a block of bytes as a single patch.
 */
namespace SeggerManager.Models;

public record SeggerFlasherPatch(uint Address, byte[] Data);
