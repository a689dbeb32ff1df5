/*
 * Sorts handshake age in seconds into None, Fresh, Aging, Stale or Dead buckets.
 */
namespace AlviZa.Service.Vpn.Apc;

/// <summary>Shared handshake-age buckets for tier reasoning.</summary>
internal static class HandshakeBuckets
{
    public const long FreshBelowSec = 25;
    public const long AgingBelowSec = 120;
    public const long DeadAtSec = 180;

    public static HandshakeBucket Classify(long ageSec, bool keepaliveArmed)
    {
        if (ageSec < 0) return HandshakeBucket.None;
        if (ageSec < FreshBelowSec) return HandshakeBucket.Fresh;
        if (ageSec < AgingBelowSec) return HandshakeBucket.Aging;
        if (ageSec < DeadAtSec) return HandshakeBucket.Stale;
        // From 180 s on, age reads Dead only with keepalive armed; for example 200 s without
        // keepalive stays Stale.
        return keepaliveArmed ? HandshakeBucket.Dead : HandshakeBucket.Stale;
    }
}
