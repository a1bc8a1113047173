/*
 * Decodes GIF bytes into canvas-sized Unity textures, with per-frame delays and a loop count.
 * Decode walks the block stream once. It holds graphic-control settings until the next image. For
 * each image it gathers the LZW sub-blocks, expands them through LzwDecode and ReadBits, reorders
 * interlaced rows with BuildInterlaceMap and draws them onto a shared canvas. That canvas carries
 * over between frames according to each frame's disposal method. The small readers advance one
 * shared position by reference.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakCoinMod
{
    public static class GifDecoder
    {
        /// <summary>
        /// Returns null when the input is under 13 bytes, the signature is wrong, the screen is
        /// larger than SystemInfo.maxTextureSize, or no frame is produced.
        /// </summary>
        public static GifImage Decode(byte[] data)
        {
            if (data == null || data.Length < 13) return null;
            string sig = System.Text.Encoding.ASCII.GetString(data, 0, 6);
            if (sig != "GIF87a" && sig != "GIF89a") return null;
            int pos = 6;
            int width = ReadU16(data, ref pos);
            int height = ReadU16(data, ref pos);
            int maxSize = SystemInfo.maxTextureSize;
            if (width > maxSize || height > maxSize) return null;
            // In the packed screen byte, bit 0x80 marks a global palette and the low three bits n
            // give 2^(n+1) colors. For example, n = 7 gives 256 colors, read from 768 bytes.
            int packed = data[pos++];
            pos++; pos++; // bg, aspect

            Color32[] globalPalette = null;
            if ((packed & 0x80) != 0)
            {
                int gctSize = 3 * (1 << ((packed & 0x07) + 1));
                globalPalette = ReadPalette(data, ref pos, gctSize);
            }

            var frames = new List<Texture2D>();
            var delays = new List<float>();
            int loopCount = 0;
            int canvasW = Mathf.Max(1, width), canvasH = Mathf.Max(1, height);
            Color32[] canvas = new Color32[canvasW * canvasH];
            // Snapshot of the canvas taken just before each frame is drawn, so disposal method 3
            // can restore it.
            Color32[] background = new Color32[canvasW * canvasH];
            // Graphic-control values apply only to the next image, and are reset after it or after
            // a skipped one. The delay is in hundredths of a second.
            int disposal = 0;
            int transparentIndex = -1;
            int delayCs = 10;

            while (pos < data.Length)
            {
                int block = data[pos++];
                // 0x3B is the trailer, 0x21 starts an extension and 0x2C an image descriptor. Any
                // other byte is consumed and ignored.
                if (block == 0x3B) break;
                if (block == 0x21)
                {
                    if (pos >= data.Length) break;
                    int label = data[pos++];
                    if (label == 0xF9)
                    {
                        int bsize = data[pos++];
                        int next = pos + bsize;
                        byte packedG = data[pos++];
                        delayCs = ReadU16(data, ref pos);
                        int ti = data[pos++];
                        disposal = (packedG >> 2) & 0x07;
                        transparentIndex = (packedG & 0x01) != 0 ? ti : -1;
                        // Jumping to the declared block end keeps parsing aligned whatever the
                        // block size. SkipSubBlocks then consumes the terminator.
                        pos = next;
                        SkipSubBlocks(data, ref pos);
                    }
                    else if (label == 0xFF)
                    {
                        int bsize = data[pos++];
                        string appId = bsize >= 11 ? System.Text.Encoding.ASCII.GetString(data, pos, 11) : "";
                        pos += bsize;
                        // A separate cursor scans for the loop count, so pos stays at the first
                        // sub-block and SkipSubBlocks can still step over all of them.
                        int sb = pos;
                        if (appId.StartsWith("NETSCAPE", StringComparison.Ordinal))
                        {
                            while (sb < data.Length)
                            {
                                int len = data[sb++];
                                if (len == 0) break;
                                // Sub-block id 1 holds a little-endian count: bytes 01 05 00 give
                                // 5.
                                if (len >= 3 && data[sb] == 0x01) loopCount = data[sb + 1] | (data[sb + 2] << 8);
                                sb += len;
                            }
                        }
                        SkipSubBlocks(data, ref pos);
                    }
                    else SkipSubBlocks(data, ref pos);
                }
                else if (block == 0x2C)
                {
                    int fx = ReadU16(data, ref pos), fy = ReadU16(data, ref pos);
                    int fw = ReadU16(data, ref pos), fh = ReadU16(data, ref pos);
                    int imgPacked = data[pos++];
                    bool localTable = (imgPacked & 0x80) != 0;
                    bool localInterlace = (imgPacked & 0x40) != 0;
                    int localSize = localTable ? 3 * (1 << ((imgPacked & 0x07) + 1)) : 0;
                    Color32[] colors = localTable ? ReadPalette(data, ref pos, localSize) : globalPalette;
                    // If no palette exists at all, an opaque two-color black and white table is
                    // used.
                    if (colors == null) colors = globalPalette ?? new[] { new Color32(0, 0, 0, 255), new Color32(255, 255, 255, 255) };
                    int minCode = data[pos++];
                    // This first pass only totals the sub-block lengths to size the buffer. For
                    // example, sub-blocks of 255 and 40 bytes give 295.
                    int aStart = pos, aLen = 0, tpos = pos;
                    while (tpos < data.Length)
                    {
                        int len = data[tpos];
                        if (len == 0) break;
                        aLen += len;
                        tpos += len + 1;
                    }
                    byte[] compressed = new byte[aLen];
                    // Joins the payloads without their length bytes. Min clamps a last sub-block
                    // that is cut short by the end of data.
                    for (int s = aStart, o = 0; s < data.Length && data[s] != 0; o += data[s], s += data[s] + 1)
                        Array.Copy(data, s + 1, compressed, o, Mathf.Min(data[s], data.Length - s - 1));
                    pos = aStart;
                    SkipSubBlocks(data, ref pos);

                    // The image data is consumed either way, but no frame is emitted for a minimum
                    // code size above 11 or an oversized frame.
                    if (minCode > 11 || fw > maxSize || fh > maxSize)
                    {
                        disposal = 0; transparentIndex = -1; delayCs = 10;
                        continue;
                    }

                    // Yields exactly fw*fh indices. Positions the code stream never reaches stay
                    // 0.
                    int[] indices = LzwDecode(compressed, minCode, fw * fh);
                    Array.Copy(canvas, background, canvas.Length);
                    int[] interlaceMap = localInterlace ? BuildInterlaceMap(fh) : null;
                    for (int row = 0; row < fh; row++)
                    {
                        int srcRow = interlaceMap != null ? interlaceMap[row] : row;
                        for (int col = 0; col < fw; col++)
                        {
                            int idx = indices[row * fw + col];
                            // Skipped pixels keep the current canvas color, so earlier frames show
                            // through.
                            if (idx == transparentIndex || idx < 0) continue;
                            int dstX = fx + col;
                            int dstY = fy + srcRow;
                            if (dstX < 0 || dstY < 0 || dstX >= canvasW || dstY >= canvasH) continue;
                            // Indices past the palette's end draw opaque black.
                            Color32 c = idx < colors.Length ? colors[idx] : new Color32(0, 0, 0, 255);
                            canvas[dstY * canvasW + dstX] = c;
                        }
                    }

                    var tex = new Texture2D(canvasW, canvasH, TextureFormat.RGBA32, false);
                    // HideAndDontSave keeps the texture out of scenes and out of unused-asset
                    // unloading, so it lives until destroyed explicitly.
                    tex.hideFlags = HideFlags.HideAndDontSave;
                    tex.filterMode = FilterMode.Bilinear;
                    // Unity stores texture rows bottom-up, so canvas row 0, the top of the image,
                    // goes to the last texture row.
                    Color32[] flipped = new Color32[canvasW * canvasH];
                    for (int y = 0; y < canvasH; y++)
                        Array.Copy(canvas, y * canvasW, flipped, (canvasH - 1 - y) * canvasW, canvasW);
                    tex.SetPixels32(flipped);
                    tex.Apply();
                    frames.Add(tex);
                    // Delays have a floor of 0.02 seconds. For example, 0 becomes 0.02 and 10
                    // becomes 0.1.
                    delays.Add(Mathf.Max(0.02f, delayCs / 100f));

                    // Disposal 2 clears only this frame's rectangle to transparent, after its
                    // texture was taken. Disposal 3 restores the pre-frame snapshot. Other values
                    // keep the canvas as drawn.
                    if (disposal == 2)
                    {
                        for (int row = 0; row < fh; row++)
                        {
                            int dy = fy + row;
                            if (dy < 0 || dy >= canvasH) continue;
                            for (int col = 0; col < fw; col++)
                            {
                                int dx = fx + col;
                                if (dx < 0 || dx >= canvasW) continue;
                                canvas[dy * canvasW + dx] = new Color32(0, 0, 0, 0);
                            }
                        }
                    }
                    else if (disposal == 3)
                        Array.Copy(background, canvas, canvas.Length);

                    disposal = 0; transparentIndex = -1; delayCs = 10;
                }
            }

            if (frames.Count == 0) return null;
            return new GifImage
            {
                Width = canvasW,
                Height = canvasH,
                Frames = frames.ToArray(),
                Delays = delays.ToArray(),
                LoopCount = loopCount
            };
        }

        /// <summary>
        /// Maps stream row order to image rows over four passes: every 8th row from 0, every 8th
        /// from 4, every 4th from 2, then every 2nd from 1. Height 8 gives 0,4,2,6,1,3,5,7.
        /// </summary>
        private static int[] BuildInterlaceMap(int height)
        {
            int[] map = new int[height];
            int row = 0;
            int[] starts = { 0, 4, 2, 1 };
            int[] steps = { 8, 8, 4, 2 };
            for (int pass = 0; pass < 4; pass++)
                for (int y = starts[pass]; y < height; y += steps[pass])
                    if (row < map.Length) map[row++] = y;
            return map;
        }

        /// <summary>
        /// Builds size/3 opaque colors. If the data runs out, the remaining entries stay
        /// transparent black.
        /// </summary>
        private static Color32[] ReadPalette(byte[] data, ref int pos, int size)
        {
            Color32[] p = new Color32[size / 3];
            for (int i = 0; i < p.Length; i++)
            {
                if (pos + 2 >= data.Length) break;
                p[i] = new Color32(data[pos], data[pos + 1], data[pos + 2], 255);
                pos += 3;
            }
            return p;
        }

        /// <summary>
        /// Reads a little-endian value, so 40 01 gives 320. With under two bytes left it moves pos
        /// to the end and returns 0, which ends Decode's loop.
        /// </summary>
        private static int ReadU16(byte[] data, ref int pos)
        {
            if (pos + 1 >= data.Length) { pos = data.Length; return 0; }
            int v = data[pos] | (data[pos + 1] << 8);
            pos += 2;
            return v;
        }

        /// <summary>
        /// Steps past length-prefixed sub-blocks up to and including the zero terminator.
        /// </summary>
        private static void SkipSubBlocks(byte[] data, ref int pos)
        {
            while (pos < data.Length)
            {
                int len = data[pos++];
                if (len == 0) break;
                pos += len;
            }
        }

        /// <summary>
        /// Uses clear = 2^minCodeSize and end = clear+1; new codes start at end+1, and code width
        /// starts one bit above the minimum. For example, minimum 2 gives clear 4, end 5, first new
        /// code 6 and 3-bit codes, which widen to 4 bits once entry 7 is added. Decoding stops at
        /// the end code, when bits run out, after pixelCount outputs, or on an unknown first code.
        /// </summary>
        private static int[] LzwDecode(byte[] data, int minCodeSize, int pixelCount)
        {
            int[] output = new int[pixelCount];
            int clear = 1 << minCodeSize;
            int end = clear + 1;
            int codeSize = minCodeSize + 1;
            int avail = end + 1;
            int[] prefix = new int[4096];
            int[] suffix = new int[4096];
            int[] stack = new int[4096];
            for (int i = 0; i < clear; i++) { prefix[i] = -1; suffix[i] = i; }
            int opos = 0, bitpos = 0, totalBits = data.Length * 8;
            int oldCode = -1, first = 0;
            while (opos < pixelCount)
            {
                if (bitpos + codeSize > totalBits) break;
                int code = ReadBits(data, bitpos, codeSize);
                bitpos += codeSize;
                if (code == clear) { codeSize = minCodeSize + 1; avail = end + 1; oldCode = -1; continue; }
                if (code == end) break;
                int incode = code;
                int sp = 0;
                // A code not yet defined is the previous string plus that string's first symbol,
                // so that symbol is pushed first.
                if (code >= avail)
                {
                    if (oldCode < 0) break;
                    stack[sp++] = first;
                    code = oldCode;
                }
                // Follows prefix links back to a root symbol, filling the stack in reverse; the
                // stack length bounds a looping chain.
                while (code >= clear && sp < stack.Length)
                {
                    stack[sp++] = suffix[code];
                    code = prefix[code];
                    if (code < 0) break;
                }
                first = code;
                stack[sp++] = first;
                while (sp > 0 && opos < pixelCount) output[opos++] = stack[--sp];
                // Adds the previous string plus the current first symbol. At 4096 entries the
                // table stops growing and the width stays 12 bits.
                if (oldCode >= 0 && avail < 4096)
                {
                    prefix[avail] = oldCode;
                    suffix[avail] = first;
                    avail++;
                    if (avail >= (1 << codeSize) && codeSize < 12) codeSize++;
                }
                oldCode = incode;
            }
            return output;
        }

        /// <summary>
        /// Bits are taken least-significant first: bitPos 6 with 3 bits reads bits 6 and 7 of byte
        /// 0, then bit 0 of byte 1.
        /// </summary>
        private static int ReadBits(byte[] data, int bitPos, int bitCount)
        {
            int v = 0;
            for (int i = 0; i < bitCount; i++)
            {
                int p = bitPos + i;
                int bit = (data[p >> 3] >> (p & 7)) & 1;
                v |= bit << i;
            }
            return v;
        }
    }
}
