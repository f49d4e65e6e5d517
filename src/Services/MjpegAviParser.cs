using System;
using System.Collections.Generic;
using System.IO;

namespace MELLEBEX.Services;

/// <summary>
/// Lightweight parser for AVI RIFF files that contain MJPEG video streams.
/// Extracts JPEG frames from the 'movi' LIST chunk.
/// </summary>
public static class MjpegAviParser
{
    /// <summary>Returns true if the file looks like an MJPEG AVI (RIFF AVI +  MJPG tag).</summary>
    public static bool IsMjpegAvi(string path)
    {
        try
        {
            // Read first 256 bytes for RIFF/AVI + stream header check
            Span<byte> hdr = stackalloc byte[256];
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 512);
            int n = fs.Read(hdr);
            // Fewer than 12 bytes cannot hold the RIFF header and form type.
            if (n < 12) return false;

            // Must start with "RIFF"
            if (hdr[0] != (byte)'R' || hdr[1] != (byte)'I' || hdr[2] != (byte)'F' || hdr[3] != (byte)'F')
                return false;

            // Form type must be "AVI "
            if (hdr[8] != (byte)'A' || hdr[9] != (byte)'V' || hdr[10] != (byte)'I' || hdr[11] != (byte)' ')
                return false;

            // Search for MJPG fourcc
            for (int i = 12; i <= n - 4; i++)
            {
                // The match is case-sensitive and limited to the bytes actually read.
                if (hdr[i] == (byte)'M' && hdr[i + 1] == (byte)'J' && hdr[i + 2] == (byte)'P' && hdr[i + 3] == (byte)'G')
                    return true;
            }
            return false;
        }
        catch { return false; }
    }

    /// <summary>Returns fps from the video probe or the AVI header, or 10 if not found.</summary>
    public static double GetFps(string path)
    {
        try
        {
            if (Helpers.FfmpegHelper.ProbeVideoFrameInfo(path, out double probedFps, out _) && probedFps > 0)
                return probedFps;
        }
        catch { }
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
            using var r = new BinaryReader(fs);
            // Scan through the first 256KB for an 'avih' chunk
            int scanLen = (int)Math.Min(fs.Length, 256 * 1024);
            byte[] buf = r.ReadBytes(scanLen);
            // Whichever of avih or a vids strh comes first in the scanned bytes decides the
            // result.
            for (int i = 0; i <= buf.Length - 12; i++)
            {
                if (buf[i] == (byte)'a' && buf[i+1] == (byte)'v' && buf[i+2] == (byte)'i' && buf[i+3] == (byte)'h')
                {
                    // avih structure: fourcc(4) + dwSize(4) + dwMicroSecPerFrame(4) + ...
                    int micOff = i + 8;
                    if (micOff + 4 <= buf.Length)
                    {
                        uint micro = BitConverter.ToUInt32(buf, micOff);
                        // For example, 33333 microseconds per frame gives about 30.0 fps.
                        if (micro > 0) return 1_000_000.0 / micro;
                    }
                }
                // Look for strh with 'vids' fcc for better rate estimate
                if (buf[i] == (byte)'s' && buf[i+1] == (byte)'t' && buf[i+2] == (byte)'r' && buf[i+3] == (byte)'h')
                {
                    int dstart = i + 8;
                    if (dstart + 28 <= buf.Length &&
                        buf[dstart] == (byte)'v' && buf[dstart+1] == (byte)'i' && buf[dstart+2] == (byte)'d' && buf[dstart+3] == (byte)'s')
                    {
                        // Offsets follow the strh layout: fccType, fccHandler, dwFlags, wPriority,
                        // wLanguage, dwInitialFrames, then dwScale at +20 and dwRate at +24.
                        uint dwScale = BitConverter.ToUInt32(buf, dstart + 20);
                        uint dwRate  = BitConverter.ToUInt32(buf, dstart + 24);
                        if (dwScale > 0 && dwRate > 0)
                            return (double)dwRate / dwScale;
                    }
                }
            }
        }
        catch { }
        return 10.0; // fallback
    }

    /// <summary>
    /// Extracts up to <paramref name="maxFrames"/> JPEG byte arrays from the movi chunk.
    /// </summary>
    public static List<byte[]> ExtractJpegChunks(string path, int maxFrames = 0)
    {
        var frames = new List<byte[]>();
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
            using var r = new BinaryReader(fs);

            // Top-level RIFF AVI LIST
            uint riffMagic = r.ReadUInt32();
            // Fourccs are read as little-endian UInt32, so the ASCII bytes appear reversed in
            // these hex constants.
            if (riffMagic != 0x46464952) return frames; // 'RIFF'
            r.ReadUInt32(); // file size
            uint aviMagic = r.ReadUInt32();
            if (aviMagic != 0x20495641) return frames; // 'AVI '

            while (fs.Position <= fs.Length - 8)
            {
                uint fcc = r.ReadUInt32();
                uint sz  = r.ReadUInt32();
                long chunkStart = fs.Position;
                // Chunk data is padded to an even length, so a 5-byte chunk ends 6 bytes after its
                // data starts.
                long chunkEnd = chunkStart + sz + (sz & 1); // pad to even

                if (fcc == 0x5453494C) // 'LIST'
                {
                    uint listType = r.ReadUInt32();
                    if (listType == 0x69766F6D) // 'movi'
                    {
                        // Iterate movi chunks
                        long moviEnd = chunkEnd;
                        while (fs.Position <= moviEnd - 8)
                        {
                            uint cfcc = r.ReadUInt32();
                            uint csz  = r.ReadUInt32();
                            long cnext = fs.Position + csz + (csz & 1);
                            if (cfcc == 0x63643030) // '00dc' compressed video
                            {
                                // A size above int.MaxValue turns negative here and throws, so the
                                // frames gathered so far are returned.
                                byte[] data = r.ReadBytes((int)csz);
                                frames.Add(data);
                                // Hitting the cap leaves the frame loop, and the break below then
                                // ends the whole scan. A maxFrames of zero or less means no cap.
                                if (maxFrames > 0 && frames.Count >= maxFrames) break;
                                fs.Position = cnext;
                            }
                            else
                            {
                                // Not video frame — skip
                                fs.Position = Math.Min(cnext, moviEnd);
                            }
                        }
                        // Only the first movi list is read.
                        break;
                    }
                    else
                    {
                        fs.Position = chunkEnd;
                    }
                }
                else
                {
                    fs.Position = Math.Min(chunkEnd, fs.Length);
                }
            }
        }
        catch { }
        return frames;
    }
}
