/*
 * Builds a one-question DNS query for an A record and parses the matching response into IPv4
 * addresses. Parse checks the reply against the query that produced it and walks the answers with
 * ReadName, which follows compression. It follows CNAME chains from the queried name and returns A
 * records only for names reached that way. Malformed input yields an empty list.
 */
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace AlviZa.Service.Vpn;

internal static class TunnelDnsQuery
{
    internal static byte[] Build(string host)
    {
        using var stream = new MemoryStream();
        // The header gets a random two-byte ID, the recursion-desired flag and a question count of
        // one; the other counts stay zero.
        var header = new byte[12]; RandomNumberGenerator.Fill(header.AsSpan(0, 2)); header[2] = 1; header[5] = 1;
        stream.Write(header);
        foreach (var label in host.TrimEnd('.').Split('.'))
        {
            if (label.Length is 0 or > 63 || label.Any(c => c > 127)) throw new ArgumentException("Invalid DNS name");
            stream.WriteByte((byte)label.Length); stream.Write(Encoding.ASCII.GetBytes(label));
        }
        // Ends the name with a zero byte, then writes QTYPE 1 (A) and QCLASS 1 (IN).
        stream.Write(new byte[] { 0, 0, 1, 0, 1 });
        // The 12 header bytes plus 4 type and class bytes leave 255 for the name; one.one.one.one
        // takes 17, giving a 33-byte query.
        if (stream.Length > 255 + 16) throw new ArgumentException("DNS name too long");
        return stream.ToArray();
    }
    internal static IReadOnlyList<IPAddress> Parse(byte[] query, byte[] response)
    {
        try
        {
            if (query.Length < 17 || response.Length is < 12 or > 4096 || query[0] != response[0] || query[1] != response[1]) return Array.Empty<IPAddress>();
            // Requires the response bit, a standard opcode, no truncation, response code zero and
            // exactly one question; the AA and RD bits are ignored.
            if ((response[2] & 0b1111_1010) != 0b1000_0000 || (response[3] & 0x0F) != 0 || U16(response, 4) != 1) return Array.Empty<IPAddress>();
            int pos = 12, rpos = 12;
            string expected = ReadName(query, ref pos), first = ReadName(response, ref rpos);
            if (!expected.Equals(first, StringComparison.OrdinalIgnoreCase) || U16(response, rpos) != 1 || U16(response, rpos + 2) != 1) return Array.Empty<IPAddress>();
            rpos += 4; var records = new List<(string Name,int Type,int Offset,int Length)>(); var answers = U16(response, 6); if (answers > 128) return Array.Empty<IPAddress>();
            // TTL bytes are skipped to reach the data length at offset 8; records of other classes
            // are stepped over but not kept.
            for (int i = 0; i < answers; i++) { var name = ReadName(response, ref rpos); var type = U16(response, rpos); var cls = U16(response, rpos + 2); var len = U16(response, rpos + 8); rpos += 10; if (rpos + len > response.Length) return Array.Empty<IPAddress>(); if (cls == 1) records.Add((name, type, rpos, len)); rpos += len; }
            var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { expected };
            // Up to 16 passes add CNAME targets of already-allowed names; a CNAME whose data is
            // not exactly one name rejects the whole reply.
            for (int pass = 0; pass < 16; pass++) { bool changed = false; foreach (var r in records.Where(r => r.Type == 5 && allowed.Contains(r.Name))) { var p = r.Offset; var target = ReadName(response, ref p); if (p != r.Offset + r.Length) return Array.Empty<IPAddress>(); changed |= allowed.Add(target); } if (!changed) break; }
            return records.Where(r => r.Type == 1 && r.Length == 4 && allowed.Contains(r.Name)).Select(r => new IPAddress(response.AsSpan(r.Offset, 4))).Distinct().ToArray();
        }
        catch { return Array.Empty<IPAddress>(); }
    }
    private static int U16(byte[] b, int p) => BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(p, 2));
    private static string ReadName(byte[] packet, ref int offset)
    {
        int start = offset; int total = 0, jumps = 0; bool jumped = false; var labels = new List<string>(); var seen = new HashSet<int>();
        while (true)
        {
            // Revisiting an offset or taking more than 128 steps throws, so pointer loops cannot
            // spin forever.
            if (start >= packet.Length || !seen.Add(start) || ++jumps > 128) throw new IOException("Invalid compressed DNS name");
            int len = packet[start++];
            if ((len & 0xC0) == 0xC0)
            {
                if (start >= packet.Length) throw new IOException("Truncated DNS pointer");
                int next = ((len & 0x3F) << 8) | packet[start++];
                // The caller's offset moves just past the first pointer only; labels read at the
                // pointer target do not advance it.
                if (!jumped) offset = start; jumped = true; start = next; continue;
            }
            if ((len & 0xC0) != 0 || len > 63 || start + len > packet.Length) throw new IOException("Invalid DNS label");
            if (len == 0) { if (!jumped) offset = start; return string.Join('.', labels); }
            total += len + 1; if (total > 254) throw new IOException("DNS name too long");
            labels.Add(Encoding.ASCII.GetString(packet, start, len)); start += len;
        }
    }
}
