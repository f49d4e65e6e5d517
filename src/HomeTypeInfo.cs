/// <summary>
/// Immutable record grouping a disk, home type, home total and slot bytes.
/// </summary>
public sealed record HomeTypeInfo(byte Disk, byte HomeType, byte HomeTotal, byte[] Slots);
