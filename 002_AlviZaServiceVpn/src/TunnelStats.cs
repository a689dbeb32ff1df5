/*
 * Immutable record holding a handshake flag, byte counters and handshake age.
 */
namespace AlviZa.Service.Vpn;

public sealed record TunnelStats(bool HasHandshake, long RxBytes, long TxBytes, long HandshakeAgeSec);
