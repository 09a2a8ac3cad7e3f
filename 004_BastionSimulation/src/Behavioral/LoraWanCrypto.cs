using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// The security of LoRaWAN 1.0.x, on AES-128: the MIC of join and data frames (AES-CMAC, RFC 4493,
/// cut to four bytes), the FRMPayload cipher (AES in counter mode over the A blocks), the join
/// accept (encrypted with AES decrypt, so a device only needs the encrypt direction) and the
/// session keys a join derives from the AppKey. Nodes and the gateway's network server share it.
/// </summary>
public static class LoraWanCrypto
{
    public static string ToHex(byte[] data) => Convert.ToHexString(data);

    /// <summary>Hex text to bytes; spaces, colons and dashes between the digits are ignored.</summary>
    public static byte[] FromHex(string hex)
        => Convert.FromHexString(hex.Replace(" ", "").Replace(":", "").Replace("-", "").Trim());

    public static byte[] Encrypt(byte[] key, byte[] block)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return aes.EncryptEcb(block, PaddingMode.None);
    }

    /// <summary>AES-CMAC of a message (RFC 4493): the full 16-byte tag.</summary>
    public static byte[] Cmac(byte[] key, ReadOnlySpan<byte> message)
    {
        byte[] l = Encrypt(key, new byte[16]), k1 = Subkey(l), k2 = Subkey(k1);
        int blocks = Math.Max(1, (message.Length + 15) / 16);
        bool complete = message.Length > 0 && message.Length % 16 == 0;
        var x = new byte[16];
        for (int i = 0; i < blocks; i++)
        {
            var block = new byte[16];
            int start = i * 16, n = Math.Min(16, message.Length - start);
            message.Slice(start, n).CopyTo(block);
            if (i == blocks - 1)
            {
                if (!complete) block[n] = 0x80;
                Xor(block, complete ? k1 : k2);
            }
            Xor(block, x);
            x = Encrypt(key, block);
        }
        return x;
    }

    /// <summary>The CMAC subkey step: shift left one bit, and fold in 0x87 when a bit falls out.</summary>
    private static byte[] Subkey(byte[] k)
    {
        var s = new byte[16];
        for (int i = 0; i < 16; i++) s[i] = (byte)(k[i] << 1 | (i < 15 ? k[i + 1] >> 7 : 0));
        if ((k[0] & 0x80) != 0) s[15] ^= 0x87;
        return s;
    }

    private static void Xor(byte[] into, byte[] with)
    {
        for (int i = 0; i < into.Length; i++) into[i] ^= with[i];
    }

    /// <summary>The MIC of a join request or accept: the first four bytes of the CMAC under the AppKey.</summary>
    public static byte[] JoinMic(byte[] appKey, ReadOnlySpan<byte> message) => Cmac(appKey, message)[..4];

    /// <summary>The MIC of a data frame: CMAC under the NwkSKey of block B0 (direction, address, counter, length) and the frame.</summary>
    public static byte[] DataMic(byte[] nwkSKey, bool uplink, uint devAddr, uint fCnt, ReadOnlySpan<byte> message)
    {
        var b0 = Block(0x49, uplink, devAddr, fCnt, (byte)message.Length);
        var all = new byte[16 + message.Length];
        b0.CopyTo(all, 0);
        message.CopyTo(all.AsSpan(16));
        return Cmac(nwkSKey, all)[..4];
    }

    /// <summary>Encrypts or decrypts an FRMPayload (the same operation): XOR with AES of the A blocks, counted from 1.</summary>
    public static byte[] Cipher(byte[] key, bool uplink, uint devAddr, uint fCnt, byte[] payload)
    {
        var result = (byte[])payload.Clone();
        for (int i = 0; i * 16 < payload.Length; i++)
        {
            var s = Encrypt(key, Block(0x01, uplink, devAddr, fCnt, (byte)(i + 1)));
            for (int j = 0; j < 16 && i * 16 + j < payload.Length; j++) result[i * 16 + j] ^= s[j];
        }
        return result;
    }

    private static byte[] Block(byte kind, bool uplink, uint devAddr, uint fCnt, byte last)
    {
        var b = new byte[16];
        b[0] = kind;
        b[5] = (byte)(uplink ? 0 : 1);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(6), devAddr);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(10), fCnt);
        b[15] = last;
        return b;
    }

    /// <summary>The network server's side of a join accept: everything after the MHDR (the MIC included) run through AES decrypt.</summary>
    public static byte[] EncryptJoinAccept(byte[] appKey, byte[] afterMhdr)
    {
        using var aes = Aes.Create();
        aes.Key = appKey;
        return aes.DecryptEcb(afterMhdr, PaddingMode.None);
    }

    /// <summary>The device's side: AES encrypt undoes the server's decrypt.</summary>
    public static byte[] DecryptJoinAccept(byte[] appKey, byte[] afterMhdr)
    {
        using var aes = Aes.Create();
        aes.Key = appKey;
        return aes.EncryptEcb(afterMhdr, PaddingMode.None);
    }

    /// <summary>
    /// Where a class B device's ping slots fall in a beacon period: AES under a zero key of the
    /// beacon time and the DevAddr, its first two bytes modulo the ping period (in 30 ms slots).
    /// Device and server both work it out, so neither has to tell the other.
    /// </summary>
    public static int PingOffset(uint beaconTime, uint devAddr, int pingPeriod)
    {
        var b = new byte[16];
        BinaryPrimitives.WriteUInt32LittleEndian(b, beaconTime);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(4), devAddr);
        var rand = Encrypt(new byte[16], b);
        return (rand[0] + rand[1] * 256) % pingPeriod;
    }

    /// <summary>NwkSKey and AppSKey of a join: AES under the AppKey of 0x01 / 0x02, AppNonce, NetID and DevNonce.</summary>
    public static (byte[] NwkSKey, byte[] AppSKey) SessionKeys(byte[] appKey, ReadOnlySpan<byte> appNonce, ReadOnlySpan<byte> netId, ushort devNonce)
    {
        var b = new byte[16];
        appNonce[..3].CopyTo(b.AsSpan(1));
        netId[..3].CopyTo(b.AsSpan(4));
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(7), devNonce);
        b[0] = 0x01;
        var nwk = Encrypt(appKey, b);
        b[0] = 0x02;
        return (nwk, Encrypt(appKey, b));
    }
}
