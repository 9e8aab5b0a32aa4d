/*
 * Kind plus optional packet; Tick reads Packet only for JitterKind.Packet.
 */
namespace RemoteClient.Services.Audio;

public readonly record struct JitterItem(JitterKind Kind, AudioPacket? Packet);
