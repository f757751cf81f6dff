/*
 * Decompresses one RAR 2.9 packed stream into bytes handed out through Read. StartFile either
 * resets all history or keeps it for a solid file, and then reads the first block's tables. Read
 * calls Step, which runs Iter until the output queue has data or the file ends. Each Iter call
 * decodes one symbol, using either the Huffman tables or the PPM model, and writes literals and
 * match copies into a 4 MiB circular window. WriteBuf moves the window span from _wrPtr to _unpPtr
 * into the queue, first passing any span covered by a pending filter through Run in the _vm
 * scratch buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GaltaLia
{
    /// <summary>
    /// RAR 2.9 압축 자료 해제기 (PPM 과 RarVM 필터 포함).
    /// </summary>
    internal sealed class Rar29Unpack : IDisposable
    {
        /// <summary>
        /// TableSize is 299 + 60 + 28 + 17 = 404 code lengths, stored main, distance, low-distance,
        /// repeat, as the MakeTable offsets in ReadTables show; BC counts the 4-bit pre-table
        /// lengths that describe them.
        /// </summary>
        private const int NC = 299, DC = 60, LDC = 17, RC = 28, BC = 20, TableSize = NC + DC + RC + LDC;
        /// <summary>
        /// The window size is a power of two, so masking with WinMask wraps any position, for
        /// example 0x400005 &amp; WinMask = 5.
        /// </summary>
        private const int WinSize = 0x400000, WinMask = WinSize - 1;
        /// <summary>
        /// Filter blocks longer than VmMemSize are rejected; the delta, RGB and audio filters need
        /// twice the block length, so they accept at most half of it.
        /// </summary>
        private const int VmMemSize = 0x40000;
        /// <summary>
        /// After a low-distance code of 16, _prevLowDist is reused for that match and
        /// LowDistRepCount - 1 = 15 more.
        /// </summary>
        private const int MaxFilters = 1024, MaxChannels = 1024, LowDistRepCount = 16;
        /// <summary>
        /// Values stored in _filterTypes and Filter.Type, chosen by FilterType from the filter's
        /// code bytes.
        /// </summary>
        private const int FtNone = 0, FtE8 = 1, FtE8E9 = 2, FtItanium = 3, FtDelta = 4, FtRgb = 5, FtAudio = 6;

        /// <summary>
        /// Each decoder's symbol count matches its share of TableSize; BD decodes the pre-table
        /// that encodes the other four.
        /// </summary>
        private readonly Huff LD = new Huff(NC), DD = new Huff(DC), LDD = new Huff(LDC), RD = new Huff(RC), BD = new Huff(BC);
        /// <summary>
        /// New code lengths are added to these mod 16, so a block can send only the changes; a
        /// block header without bit 0x4000 clears them first.
        /// </summary>
        private readonly byte[] _oldTable = new byte[TableSize];
        private readonly byte[] _win = new byte[WinSize];
        /// <summary>
        /// Most recent match distance is at index 0; symbols 258 to 262 read from here.
        /// </summary>
        private readonly uint[] _oldDist = new uint[4];
        /// <summary>
        /// The PPM byte that introduces a control code in PPM blocks; it is 2 after a non-solid
        /// start and can be changed by PpmInit flag 0x40.
        /// </summary>
        private int _ppmEsc = 2;

        // ---- 비트 리더
        private int _unpPtr, _wrPtr, _inAddr, _inBit, _inLen, _lastFilter;
        /// <summary>
        /// _lastLength is replayed by symbol 258; _prevLowDist is the last low 4 distance bits
        /// taken from LDD.
        /// </summary>
        private uint _lastLength, _prevLowDist;
        private int _lowDistRep;
        /// <summary>
        /// A solid StartFile reads tables only when _tablesRead is false; _srcEnd stops Fill from
        /// reading the stream again.
        /// </summary>
        private bool _tablesRead, _ppmBlock, _srcEnd;
        /// <summary>
        /// Created on a PPM reset and kept across blocks and solid files until the next reset or
        /// Dispose.
        /// </summary>
        private Ppmd7 _ppm;
        private Stream _src;
        /// <summary>
        /// The 64 spare bytes stay zero after each Fill, so the three-byte reads in GetBits can
        /// safely run past _inLen.
        /// </summary>
        private readonly byte[] _in = new byte[(1 << 16) + 64];

        // ---- RarVM 필터
        private readonly List<int> _filterTypes = new List<int>();
        /// <summary>
        /// Per-filter block length, reused when a filter record leaves the length out.
        /// </summary>
        private readonly List<uint> _oldFilterLen = new List<uint>();
        /// <summary>
        /// Pending filters in arrival order; WriteBuf sets applied entries to null, and AddVMCode
        /// removes those nulls.
        /// </summary>
        private readonly List<Filter> _stack = new List<Filter>();
        /// <summary>
        /// The 8 bytes past VmMemSize leave room for the four-byte accesses of Put4, ItGet and
        /// ItSet at the end of a full-size block.
        /// </summary>
        private readonly byte[] _vm = new byte[VmMemSize + 8];

        // ---- 출력 큐: 풀어낸 것을 Read 로 돌려준다
        private byte[] _q = new byte[1 << 17];
        /// <summary>
        /// _written counts every byte passed to Emit, including bytes beyond _destSize that are
        /// dropped; Run uses it as the file offset of a block.
        /// </summary>
        private long _destSize, _written;
        /// <summary>
        /// Unread queue bytes are _q[_qStart .. _qStart + _qLen).
        /// </summary>
        private int _qStart, _qLen;
        private bool _fileDone;

        // 원본 테이블
        private static readonly byte[] LDecode = {0, 1, 2, 3, 4, 5, 6, 7, 8, 10, 12, 14, 16, 20, 24, 28, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224};
        private static readonly byte[] LBits = {0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5};
        /// <summary>
        /// Bases and extra bits for the short-distance symbols 263 to 270.
        /// </summary>
        private static readonly byte[] SDDecode = {0, 4, 8, 16, 32, 64, 128, 192};
        private static readonly byte[] SDBits = {2, 2, 3, 4, 5, 6, 6, 6};
        private static readonly uint[] DDecode = new uint[DC];
        private static readonly byte[] DBits = new byte[DC];

        /// <summary>
        /// Fills the distance tables: bitOf[i] slots take i extra bits, and each slot's base is the
        /// previous base plus 2^bits. The first four slots are 0 to 3, the next two are 4 and 6,
        /// and the next two are 8 and 12. The counts add up to exactly 60 = DC.
        /// </summary>
        static Rar29Unpack()
        {
            int[] bitOf = {4, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 14, 0, 12};
            uint dist = 0; int j = 0;
            for (int i = 0; i < bitOf.Length; i++)
            {
                for (int c = 0; c < bitOf[i]; c++, j++)
                {
                    DDecode[j] = dist; DBits[j] = (byte)i;
                    dist += 1u << i;
                }
            }
        }

        /// <summary>
        /// Only the PPM model holds resources that need releasing; the other buffers are plain
        /// arrays.
        /// </summary>
        public void Dispose() { if (_ppm != null) { _ppm.Dispose(); _ppm = null; } }

        // ================= 입력
        private static InvalidDataException Bad() { return new InvalidDataException("RAR 압축 자료가 손상됐습니다."); }

        /// <summary>
        /// Refills the input once 64 or fewer unread bytes remain. It moves the unread tail to the
        /// front and reads until only the 64-byte slack is left.
        /// </summary>
        private void Fill()
        {
            // After the stream ends, nothing more is read; the bit reader keeps reading zeros, and
            // CheckOver decides when that becomes an error.
            if (_srcEnd || _inLen - _inAddr > 64) return;
            int left = _inLen - _inAddr;
            // A negative remainder, from reading past the data, counts as empty.
            if (left > 0) Buffer.BlockCopy(_in, _inAddr, _in, 0, left); else left = 0;
            _inLen = left; _inAddr = 0;
            while (_inLen < _in.Length - 64)
            {
                int n = _src.Read(_in, _inLen, _in.Length - 64 - _inLen);
                if (n <= 0) { _srcEnd = true; break; }
                _inLen += n;
            }
            // Zeroing past _inLen makes bits read beyond the real data come out as zero.
            Array.Clear(_in, _inLen, _in.Length - _inLen);
        }

        /// <summary>
        /// A read may run up to 16 bytes into the zero padding after the stream ends; anything
        /// further is treated as corrupt data.
        /// </summary>
        private void CheckOver() { if (_srcEnd && _inAddr > _inLen + 16) throw Bad(); }
        /// <summary>
        /// Peeks at the next 16 bits, most significant first, from the current bit position without
        /// consuming them. With _inBit = 3, the 24 loaded bits are shifted right by 5, leaving bits
        /// 3 to 18.
        /// </summary>
        private uint GetBits()
        {
            uint v = ((uint)_in[_inAddr] << 16) | ((uint)_in[_inAddr + 1] << 8) | _in[_inAddr + 2];
            return (v >> (8 - _inBit)) & 0xFFFF;
        }
        /// <summary>
        /// Advances by n bits, carrying whole bytes into _inAddr; for example, _inBit 6 plus 5
        /// moves one byte and leaves _inBit at 3.
        /// </summary>
        private void AddBits(int n) { n += _inBit; _inAddr += n >> 3; _inBit = n & 7; }
        /// <summary>
        /// Reads a whole byte and ignores _inBit; it is used for PPM data, which starts after
        /// ReadTables byte-aligns. Past the data it returns 0 and still advances, so CheckOver
        /// eventually throws.
        /// </summary>
        private int GetByte() { Fill(); if (_inAddr >= _inLen) { _inAddr++; CheckOver(); return 0; } return _in[_inAddr++]; }

        /// <summary>
        /// Builds a canonical Huffman decoder from 4-bit lengths. Len[i] is the left-justified
        /// 16-bit limit for codes up to length i, Pos[i] is the first Num index of length-i
        /// symbols, and Num lists symbols by length, then by value. For lengths {1,2,2} on symbols
        /// a,b,c: Len[1]=0x8000, Len[2]=0x10000, Pos[2]=1, and Num=[a,b,c].
        /// </summary>
        private static void MakeTable(byte[] lens, int off, Huff h)
        {
            var cnt = new uint[16];
            for (int i = 0; i < h.Max; i++) cnt[lens[off + i] & 15]++;
            // Length 0 means the symbol is absent, so it takes no code space.
            cnt[0] = 0;
            // Unfilled Num slots decode as symbol 0.
            Array.Clear(h.Num, 0, h.Num.Length);
            h.Pos[0] = 0; h.Len[0] = 0;
            uint t = 0;
            for (int i = 1; i < 16; i++)
            {
                t += cnt[i];
                h.Len[i] = t << (16 - i);
                t *= 2;
                h.Pos[i] = h.Pos[i - 1] + cnt[i - 1];
            }
            // A copy is used so Pos keeps each length's first index while cur advances.
            var cur = (uint[])h.Pos.Clone();
            for (int i = 0; i < h.Max; i++)
            {
                int L = lens[off + i] & 15;
                if (L != 0) h.Num[cur[L]++] = (ushort)i;
            }
        }

        /// <summary>
        /// Finds the shortest length whose limit exceeds the peeked bits, then indexes Num. Using
        /// the MakeTable example, bits 0xC000 give length 2, (0xC000-0x8000)&gt;&gt;14 = 1, and
        /// Pos[2]+1 = 2, which is symbol c.
        /// </summary>
        private uint Decode(Huff h)
        {
            uint bits = GetBits() & 0xFFFE;
            int len = 15;
            // Length 15 is the fallback when no shorter limit matches.
            for (int i = 1; i < 15; i++) if (bits < h.Len[i]) { len = i; break; }
            AddBits(len);
            uint dist = (bits - h.Len[len - 1]) >> (16 - len);
            uint pos = h.Pos[len] + dist;
            // An index past the symbol count decodes as Num[0] instead of reading out of range.
            if (pos >= h.Max) pos = 0;
            return h.Num[pos];
        }

        // ================= 블록 테이블
        private bool ReadTables()
        {
            // Table headers start on a byte boundary, so any partial byte is skipped.
            Fill();
            AddBits((8 - _inBit) & 7);
            uint bits = GetBits();
            // The top header bit selects a PPM block, which has no Huffman tables.
            if ((bits & 0x8000) != 0) { _ppmBlock = true; return PpmInit(); }
            _ppmBlock = false;
            _prevLowDist = 0; _lowDistRep = 0;
            // Without bit 0x4000, earlier lengths are forgotten, so the deltas below start from
            // zero.
            if ((bits & 0x4000) == 0) Array.Clear(_oldTable, 0, _oldTable.Length);
            AddBits(2);

            // Reads 20 pre-table lengths of 4 bits each. The value 15 is followed by a 4-bit
            // count: 0 means a real length of 15, and n means n+2 zero lengths, so 15 then 3 gives
            // five zeros.
            var lens = new byte[BC];
            for (int i = 0; i < BC; i++)
            {
                int n = (int)(GetBits() >> 12);
                AddBits(4);
                if (n == 15)
                {
                    int zc = (int)(GetBits() >> 12);
                    AddBits(4);
                    if (zc == 0) lens[i] = 15;
                    else { zc += 2; while (zc-- > 0 && i < BC) lens[i++] = 0; i--; }
                }
                else lens[i] = (byte)n;
            }
            MakeTable(lens, 0, BD);

            var tab = new byte[TableSize];
            // Codes 0 to 15 add to the old length mod 16. Codes 16 and 17 repeat the previous
            // length 3 to 10 or 11 to 138 times, and codes 18 and 19 write that many zeros.
            for (int i = 0; i < TableSize; )
            {
                Fill();
                CheckOver();
                uint num = Decode(BD);
                if (num < 16) { tab[i] = (byte)((num + _oldTable[i]) & 15); i++; }
                else if (num < 18)
                {
                    int n;
                    if (num == 16) { n = (int)(GetBits() >> 13) + 3; AddBits(3); }
                    else { n = (int)(GetBits() >> 9) + 11; AddBits(7); }
                    if (i == 0) return false; // 첫 칸은 앞 칸을 베낄 수 없음
                    while (n-- > 0 && i < TableSize) { tab[i] = tab[i - 1]; i++; }
                }
                else
                {
                    int n;
                    if (num == 18) { n = (int)(GetBits() >> 13) + 3; AddBits(3); }
                    else { n = (int)(GetBits() >> 9) + 11; AddBits(7); }
                    while (n-- > 0 && i < TableSize) tab[i++] = 0;
                }
            }
            _tablesRead = true;
            // Overrun is checked again after the last table symbol, before the tables are built.
            CheckOver();
            MakeTable(tab, 0, LD);
            MakeTable(tab, NC, DD);
            MakeTable(tab, NC + DC, LDD);
            MakeTable(tab, NC + DC + LDC, RD);
            // Kept as the base for the next block's delta lengths.
            Buffer.BlockCopy(tab, 0, _oldTable, 0, TableSize);
            return true;
        }

        // ================= PPM 블록
        private bool PpmInit()
        {
            // The flags byte holds the model order minus 1 in its low 5 bits. Flag 0x20 requests a
            // reset, with a following byte giving the memory size in MiB minus 1. Flag 0x40 means
            // a new escape byte follows.
            int flags = GetByte();
            bool reset = (flags & 0x20) != 0;
            int maxMb = 0;
            // Continuing a PPM block with no model yet fails and ends the file.
            if (reset) maxMb = GetByte();
            else if (_ppm == null) return false;
            if ((flags & 0x40) != 0) _ppmEsc = GetByte();
            if (reset)
            {
                int order = (flags & 0x1F) + 1;
                // Orders above 16 grow three times as fast: low bits 17 give order 18, which
                // becomes 16 + 2*3 = 22, and low bits 31 give 64.
                if (order > 16) order = 16 + (order - 16) * 3;
                if (_ppm != null) { _ppm.Dispose(); _ppm = null; }
                // Order 1, from low bits 0, is rejected after any old model is released.
                if (order == 1) return false;
                try
                {
                    // The memory size byte 0 to 255 means 1 to 256 MiB.
                    _ppm = new Ppmd7((uint)((maxMb + 1) << 20), order);
                }
                catch (OutOfMemoryException ex)
                {
                    throw new InsufficientMemoryException("메모리가 부족해요(RAR PPM " + (maxMb + 1) + "MB). 다른 프로그램을 닫고 다시 해 보세요.", ex);
                }
            }
            // The range decoder pulls its bytes through GetByte, so it shares the input buffer and
            // its padding rules.
            _ppm.StartRar(GetByte);
            return true;
        }

        /// <summary>
        /// A negative symbol means PPM decoding ended or failed; clearing _ppmBlock makes the next
        /// ReadTables decide the block type again.
        /// </summary>
        private int PpmChar()
        {
            int c = _ppm.DecodeSymbolRar();
            if (c < 0) _ppmBlock = false;
            return c;
        }

        /// <summary>
        /// When the top bit is set, it consumes 1 bit and reads fresh tables, and decoding
        /// continues. Otherwise it consumes 2 bits and returns false, ending the file; bit 0x4000
        /// then leaves _tablesRead false, so a following solid file rereads tables.
        /// </summary>
        private bool ReadEndOfBlock()
        {
            uint bits = GetBits();
            bool newFile, moreBlock = false;
            if ((bits & 0x8000) != 0) { newFile = true; AddBits(1); }
            else { moreBlock = true; newFile = (bits & 0x4000) != 0; AddBits(2); }
            _tablesRead = !newFile;
            if (moreBlock) return false;
            return !newFile || ReadTables();
        }

        // ================= RarVM 필터
        private bool ReadVMCode()
        {
            // The low 3 bits of the first byte give the code length: 0 to 5 mean 1 to 6, 6 means
            // the next byte plus 7, and 7 means the next 16 bits. The upper bits are flags read by
            // AddVMCode.
            uint first = GetBits() >> 8;
            AddBits(8);
            uint length = (first & 7) + 1;
            if (length == 7) { length = (GetBits() >> 8) + 7; AddBits(8); }
            else if (length == 8) { length = GetBits(); AddBits(16); }
            if (length == 0) return false;
            var code = new byte[length];
            for (int i = 0; i < (int)length; i++)
            {
                Fill();
                CheckOver();
                code[i] = (byte)(GetBits() >> 8);
                AddBits(8);
            }
            return AddVMCode(first, code);
        }

        // PPM 블록 안에 담긴 필터 코드를 읽는다.
        private bool ReadVMCodePpm()
        {
            // The layout matches ReadVMCode but is taken from PPM symbols, with a two-byte length
            // stored high byte first; any failed symbol abandons the filter.
            int first = PpmChar();
            if (first < 0) return false;
            int length = (first & 7) + 1;
            if (length == 7) { int b1 = PpmChar(); if (b1 < 0) return false; length = b1 + 7; }
            else if (length == 8)
            {
                int b1 = PpmChar(); if (b1 < 0) return false;
                int b2 = PpmChar(); if (b2 < 0) return false;
                length = b1 * 256 + b2;
            }
            if (length == 0) return false;
            var code = new byte[length];
            for (int i = 0; i < length; i++)
            {
                int c = PpmChar();
                if (c < 0) return false;
                code[i] = (byte)c;
            }
            return AddVMCode((uint)first, code);
        }

        /// <summary>
        /// With flag 0x80, the filter number comes from the data, counted from 1, so 3 selects
        /// filter 2. A 0 clears all filter state and selects filter 0. Without the flag, the last
        /// filter is reused.
        /// </summary>
        private bool AddVMCode(uint first, byte[] code)
        {
            var inp = new Bits(code);
            int rawFilter;
            if ((first & 0x80) != 0)
            {
                int n = (int)inp.Data();
                if (n == 0) { _filterTypes.Clear(); _oldFilterLen.Clear(); _stack.Clear(); _lastFilter = 0; }
                else n--;
                rawFilter = n;
            }
            else rawFilter = _lastFilter;
            // An index equal to the current count defines a new filter; anything higher is
            // invalid.
            if (rawFilter < 0 || rawFilter > _filterTypes.Count || rawFilter > _oldFilterLen.Count) return false;
            _lastFilter = rawFilter;

            bool newFilter = rawFilter == _filterTypes.Count;
            var stackFilter = new Filter();
            if (newFilter)
            {
                // New filters are capped by MaxFilters; their type and length slots are filled
                // below.
                if (rawFilter > MaxFilters) return false;
                _filterTypes.Add(0);
                _oldFilterLen.Add(0);
            }
            stackFilter.Parent = rawFilter;
            // Dropping the null entries of applied filters keeps the pending count meaningful for
            // the MaxFilters cap.
            _stack.RemoveAll(x => x == null);
            if (_stack.Count > MaxFilters) return false;
            _stack.Add(stackFilter);

            // The block start is a distance ahead of _unpPtr, plus 258 with flag 0x40, wrapped
            // into the window.
            uint dist = inp.Data();
            if ((first & 0x40) != 0) dist += 258;
            stackFilter.BlockStart = (uint)(((long)dist + _unpPtr) & WinMask);

            // Flag 0x20 carries an explicit length and stores it for later records of this filter.
            if ((first & 0x20) != 0)
            {
                stackFilter.BlockLength = inp.Data();
                _oldFilterLen[rawFilter] = stackFilter.BlockLength;
            }
            else stackFilter.BlockLength = rawFilter < _oldFilterLen.Count ? _oldFilterLen[rawFilter] : 0;
            // Set when the block start is at least as far ahead of _unpPtr as _wrPtr is; WriteBuf
            // skips such a filter once and clears the flag.
            stackFilter.NextWindow = _wrPtr != _unpPtr &&
                                     (unchecked((uint)(_wrPtr - _unpPtr) & (uint)WinMask)) <= dist;
            // R[4] is the length Run works on; the register mask below may overwrite it.
            stackFilter.R[4] = stackFilter.BlockLength;

            // Flag 0x10 adds a 7-bit mask, and each set bit i is followed by a value for R[i].
            if ((first & 0x10) != 0)
            {
                uint mask = inp.Get() >> 9;
                inp.Add(7);
                for (int i = 0; i < 7; i++)
                    if ((mask & (1 << i)) != 0) stackFilter.R[i] = inp.Data();
            }

            // A new filter carries its code, which is used here only to identify its type; a size
            // of 0, 0x10000 or more, or one past the record is rejected.
            if (newFilter)
            {
                uint codeSize = inp.Data();
                if (codeSize >= 0x10000 || codeSize == 0 || inp.Addr + codeSize > code.Length) return false;
                var vmCode = new byte[codeSize];
                for (int i = 0; i < (int)codeSize; i++)
                {
                    if (inp.Over(3)) return false;
                    vmCode[i] = (byte)(inp.Get() >> 8);
                    inp.Add(8);
                }
                _filterTypes[rawFilter] = FilterType(vmCode);
            }
            stackFilter.Type = _filterTypes[rawFilter];
            return true;
        }

        /// <summary>
        /// Byte 0 must equal the XOR of all later bytes. The length and CRC-32 must then match one
        /// of six fixed pairs, and any other code is FtNone.
        /// </summary>
        private static int FilterType(byte[] code)
        {
            byte xor = 0;
            for (int i = 1; i < code.Length; i++) xor ^= code[i];
            if (xor != code[0]) return FtNone;
            uint crc = Crc32.Update(0, code, 0, code.Length);
            int len = code.Length;
            if (len == 53 && crc == 0xAD576887) return FtE8;
            if (len == 57 && crc == 0x3CD7E57E) return FtE8E9;
            if (len == 120 && crc == 0x3769893F) return FtItanium;
            if (len == 29 && crc == 0x0E06077D) return FtDelta;
            if (len == 149 && crc == 0x1C2C5DC8) return FtRgb;
            if (len == 216 && crc == 0xBC85E701) return FtAudio;
            return FtNone;
        }

        /// <summary>
        /// Applies the built-in transform for f.Type to _vm[0 .. length) and reports where the
        /// result is. E8, E8E9 and Itanium work in place from 0, while delta, RGB and audio write
        /// to [length, 2*length). Because WriteBuf emits everything before the block first,
        /// _written is the block's file offset.
        /// </summary>
        private void Run(Filter f, out int start, out int size)
        {
            uint length = f.R[4];
            uint fileOffset = (uint)_written;
            switch (f.Type)
            {
            case FtE8:
            case FtE8E9:
                // Scans for 0xE8, and also 0xE9 in FtE8E9, and rewrites the following
                // little-endian 32-bit value. The scan stops 4 bytes before the end, so each read
                // stays inside the block.
                if (length > VmMemSize || length < 4) throw new InvalidDataException("RAR 필터 자료가 손상됐습니다.");
                byte cmpByte = f.Type == FtE8E9 ? (byte)0xE9 : (byte)0xE8;
                uint curPos = 0; int p = 0;
                while (curPos < length - 4)
                {
                    byte cur = _vm[p++];
                    curPos++;
                    if (cur == 0xE8 || cur == cmpByte)
                    {
                        // offset is the position just past the matched byte plus the file offset;
                        // at byte 0 of a file with addr 0x105, offset is 1, so 0x104 is written
                        // back.
                        uint offset = curPos + fileOffset;
                        uint addr = BitConverter.ToUInt32(_vm, p);
                        // A value with bit 31 set gets 0x1000000 added only if addr + offset is
                        // non-negative. A value below 0x1000000 has offset subtracted, and values
                        // from 0x1000000 to 0x7FFFFFFF are left alone.
                        if ((addr & 0x80000000) != 0)
                        {
                            if ((addr + offset & 0x80000000) == 0) Put4(p, addr + 0x1000000);
                        }
                        else if ((addr - 0x1000000 & 0x80000000) != 0) Put4(p, addr - offset);
                        p += 4; curPos += 4;
                    }
                }
                start = 0; size = (int)length;
                return;
            case FtItanium:
                // Works on 16-byte groups. The low 5 bits of each group's first byte minus 0x10
                // index masks, so only 0x10 to 0x1F count. Each mask bit i picks a 41-bit field at
                // bit 41*i+5; if its 4 bits at +37 equal 5, the 20 bits at +13 have fileOff
                // subtracted. For i=1, bits 83 to 86 are tested and bits 59 to 78 are changed.
                if (length > VmMemSize || length < 21) throw new InvalidDataException("RAR 필터 자료가 손상됐습니다.");
                var masks = new byte[]{4, 4, 6, 6, 0, 0, 7, 7, 4, 4, 0, 0, 4, 4, 0, 0};
                uint curP = 0; uint fileOff = fileOffset >> 4; int q = 0;
                while (curP < length - 21)
                {
                    int cmdMask = (_vm[q] & 0x1F) - 0x10;
                    if (cmdMask >= 0)
                    {
                        byte m = masks[cmdMask];
                        if (m != 0)
                        {
                            for (int i = 0; i <= 2; i++)
                            {
                                if ((m & (1 << i)) != 0)
                                {
                                    int startPos = i * 41 + 5;
                                    if (ItGet(q, startPos + 37, 4) == 5)
                                    {
                                        uint oldOffset = ItGet(q, startPos + 13, 20);
                                        ItSet(q, (oldOffset - fileOff) & 0xFFFFF, startPos + 13, 20);
                                    }
                                }
                            }
                        }
                    }
                    // fileOff counts 16-byte groups from the file start.
                    q += 0x10; curP += 0x10; fileOff++;
                }
                start = 0; size = (int)length;
                return;

            case FtDelta:
            {
                uint channels = f.R[0];
                // Input bytes are grouped by channel, one after another, and output is
                // interleaved: channel ch's k-th byte goes to length+ch+k*channels. Each output is
                // the channel's previous output minus the input byte. With 2 channels and inputs a
                // b c d, the outputs are -a, -c, -a-b, -c-d.
                if (length > VmMemSize / 2 || channels > MaxChannels || channels == 0) throw new InvalidDataException("RAR 필터 자료가 손상됐습니다.");
                uint srcPos = 0, dstPos = length, endPos = length * 2;
                for (uint ch = 0; ch < channels; ch++)
                {
                    byte prev = 0;
                    for (uint cp = dstPos + ch; cp < endPos; cp += channels)
                        _vm[cp] = prev = (byte)(prev - _vm[srcPos++]);
                }
                start = (int)length; size = (int)length;
                return;
            }
            case FtRgb:
            {
                // For i at least R[0], the bytes R[0]-3 and R[0] positions back are used: the one
                // of left, upper and upper-left closest to left+upper-upperLeft is chosen; earlier
                // bytes use left. Output is the prediction minus the input byte, handled per byte
                // position mod 3.
                uint width = f.R[0] - 3;
                uint posR = f.R[1];
                if (length > VmMemSize / 2 || length < 3 || width > length || posR > 2) throw new InvalidDataException("RAR 필터 자료가 손상됐습니다.");
                int srcPos = 0, dstPos = (int)length;
                for (uint ch = 0; ch < 3; ch++)
                {
                    uint prevByte = 0;
                    for (uint i = ch; i < length; i += 3)
                    {
                        uint predicted;
                        if (i >= width + 3)
                        {
                            int up = dstPos + (int)(i - width);
                            uint upper = _vm[up];
                            uint upperLeft = _vm[up - 3];
                            predicted = prevByte + upper - upperLeft;
                            int pa = Math.Abs((int)(predicted - prevByte));
                            int pb = Math.Abs((int)(predicted - upper));
                            int pc = Math.Abs((int)(predicted - upperLeft));
                            if (pa <= pb && pa <= pc) predicted = prevByte;
                            else if (pb <= pc) predicted = upper;
                            else predicted = upperLeft;
                        }
                        else predicted = prevByte;
                        prevByte = (byte)(predicted - _vm[srcPos++]);
                        _vm[dstPos + i] = (byte)prevByte;
                    }
                }
                // A final pass adds the byte at posR+1 of each 3-byte group to the bytes at posR
                // and posR+2.
                for (uint i = posR, end = length - 2; i < end; i += 3)
                {
                    byte g = _vm[dstPos + i + 1];
                    _vm[dstPos + i] += g;
                    _vm[dstPos + i + 2] += g;
                }
                start = (int)length; size = (int)length;
                return;
            }
            case FtAudio:
            {
                uint channels = f.R[0];
                // Each channel uses an adaptive predictor: (8*prev + k1*d1 + k2*d2 + k3*d3) >> 3,
                // over recent output deltas, minus the input byte. Inputs are taken in order and
                // outputs interleaved as in FtDelta.
                if (length > VmMemSize / 2 || channels > 128 || channels == 0) throw new InvalidDataException("RAR 필터 자료가 손상됐습니다.");
                int srcPos = 0, dstPos = (int)length;
                for (uint ch = 0; ch < channels; ch++)
                {
                    uint prevByte = 0;
                    uint prevDelta = 0;
                    var diff = new uint[7];
                    int d1 = 0, d2 = 0, d3;
                    int k1 = 0, k2 = 0, k3 = 0;
                    uint byteCount = 0;
                    for (uint i = ch; i < length; i += channels, byteCount++)
                    {
                        d3 = d2;
                        d2 = (int)prevDelta - d1;
                        d1 = (int)prevDelta;
                        uint predicted = 8 * prevByte + (uint)(k1 * d1) + (uint)(k2 * d2) + (uint)(k3 * d3);
                        predicted = (predicted >> 3) & 0xFF;

                        uint curByte = _vm[srcPos++];
                        predicted -= curByte;
                        _vm[dstPos + i] = (byte)predicted;
                        prevDelta = (uint)(sbyte)(byte)(predicted - prevByte);
                        prevByte = (byte)predicted;
                        // D is the input byte as a signed value times 8; the seven sums track how
                        // much error each weight change would have produced.
                        int D = (sbyte)(byte)curByte << 3;

                        diff[0] += (uint)Math.Abs(D);
                        diff[1] += (uint)Math.Abs(D - d1);
                        diff[2] += (uint)Math.Abs(D + d1);
                        diff[3] += (uint)Math.Abs(D - d2);
                        diff[4] += (uint)Math.Abs(D + d2);
                        diff[5] += (uint)Math.Abs(D - d3);
                        diff[6] += (uint)Math.Abs(D + d3);

                        // Every 32 bytes of a channel, starting at its first, the smallest sum
                        // picks one weight to move by 1. Index 0 leaves all weights unchanged, the
                        // weights stay within -17 to 16, and all sums restart.
                        if ((byteCount & 0x1F) == 0)
                        {
                            uint minDiff = diff[0];
                            uint numMinDiff = 0;
                            diff[0] = 0;
                            for (uint k = 1; k < 7; k++)
                            {
                                if (diff[k] < minDiff) { minDiff = diff[k]; numMinDiff = k; }
                                diff[k] = 0;
                            }
                            switch (numMinDiff)
                            {
                            case 1: if (k1 >= -16) k1--; break;
                            case 2: if (k1 < 16) k1++; break;
                            case 3: if (k2 >= -16) k2--; break;
                            case 4: if (k2 < 16) k2++; break;
                            case 5: if (k3 >= -16) k3--; break;
                            case 6: if (k3 < 16) k3++; break;
                            }
                        }
                    }
                }
                start = (int)length; size = (int)length;
                return;
            }
            default:
                // FtNone, or any code not recognised, cannot be run.
                throw new UnsupportedArchiveException("이 RAR 의 필터(VM 코드)는 풀지 못합니다.");
            }
        }

        /// <summary>
        /// Little-endian 32-bit store into _vm.
        /// </summary>
        private void Put4(int d, uint v)
        {
            _vm[d] = (byte)v; _vm[d + 1] = (byte)(v >> 8);
            _vm[d + 2] = (byte)(v >> 16); _vm[d + 3] = (byte)(v >> 24);
        }
        /// <summary>
        /// Loads 32 bits little-endian from byte d + bitPos/8 and returns bitCount bits from bitPos
        /// &amp; 7; a 20-bit field at shift 7 still fits in those 32 bits.
        /// </summary>
        private uint ItGet(int d, int bitPos, int bitCount)
        {
            int i = d + bitPos / 8, off = bitPos & 7;
            uint x = _vm[i] | ((uint)_vm[i + 1] << 8) | ((uint)_vm[i + 2] << 16) | ((uint)_vm[i + 3] << 24);
            x >>= off;
            return x & (uint.MaxValue >> (32 - bitCount));
        }
        /// <summary>
        /// Clears the field with an inverted mask, then ORs in v, byte by byte. The mask is
        /// refilled with ones from the top, so bytes past the field are unchanged.
        /// </summary>
        private void ItSet(int d, uint v, int bitPos, int bitCount)
        {
            int i = d + bitPos / 8, off = bitPos & 7;
            uint inv = uint.MaxValue >> (32 - bitCount);
            inv = ~(inv << off);
            v <<= off;
            for (int k = 0; k < 4; k++)
            {
                _vm[i + k] &= (byte)inv;
                _vm[i + k] |= (byte)v;
                inv = (inv >> 8) | 0xFF000000;
                v >>= 8;
            }
        }

        // ================= 출력
        private void Emit(byte[] b, int off, int n)
        {
            // Only the first _destSize - _written bytes reach the queue; the rest is counted but
            // dropped.
            if (_written < _destSize)
            {
                int take = (int)Math.Min(n, _destSize - _written);
                // If the tail lacks room, the unread bytes move to the front; if the whole array
                // is still too small, it is replaced by one twice as large or exactly large
                // enough.
                if (_qLen + take > _q.Length - _qStart)
                {
                    // 모자라면 자리를 당기거나, 그래도 모자라면 늘린다
                    if (_qLen + take > _q.Length)
                    {
                        var big = new byte[Math.Max(_q.Length * 2, _qLen + take)];
                        Buffer.BlockCopy(_q, _qStart, big, 0, _qLen);
                        _q = big;
                    }
                    else Buffer.BlockCopy(_q, _qStart, _q, 0, _qLen);
                    _qStart = 0;
                }
                Buffer.BlockCopy(b, off, _q, _qStart + _qLen, take);
                _qLen += take;
            }
            // Counting the full n lets Iter notice output past the declared size.
            _written += n;
        }

        /// <summary>
        /// Emits window bytes [start, end), in two parts when the span wraps; equal positions emit
        /// nothing.
        /// </summary>
        private void WriteArea(int start, int end)
        {
            if (end < start) { Emit(_win, start, WinSize - start); Emit(_win, 0, end); }
            else if (end > start) Emit(_win, start, end - start);
        }

        /// <summary>
        /// Walks the pending filters in order. It emits plain window data up to each block start,
        /// copies the block into _vm, runs it and any chained filters, and emits the result. The
        /// rest is emitted as plain data up to _unpPtr.
        /// </summary>
        private void WriteBuf()
        {
            _unpPtr &= WinMask;
            int writtenBorder = _wrPtr;
            uint writeSize = (uint)((_unpPtr - writtenBorder) & WinMask);
            for (int i = 0; i < _stack.Count; i++)
            {
                var flt = _stack[i];
                if (flt == null) continue;
                // A filter whose block lies a full window pass ahead is skipped once, and the flag
                // is cleared for the next call.
                if (flt.NextWindow) { flt.NextWindow = false; continue; }
                uint st = flt.BlockStart;
                uint len = flt.BlockLength;
                // Skips filters whose start is outside the unflushed span from writtenBorder to
                // _unpPtr.
                if (((int)st - writtenBorder & WinMask) >= writeSize) continue;
                if (writtenBorder != (int)st) { WriteArea(writtenBorder, (int)st); writtenBorder = (int)st; writeSize = (uint)((_unpPtr - writtenBorder) & WinMask); }
                // The block is not fully decoded yet, so output stops at its start and _wrPtr
                // stays there; a later call runs the filter once the data exists.
                if (len > writeSize) { for (int j = i; j < _stack.Count; j++) if (_stack[j] != null && _stack[j].NextWindow) _stack[j].NextWindow = false; _wrPtr = writtenBorder; return; }
                uint end = (st + len) & WinMask;
                if (len > VmMemSize) throw new InvalidDataException("RAR 필터 자료가 손상됐습니다.");
                // end == 0 means the block ends exactly at the window end, so a single copy
                // suffices.
                if (st < end || end == 0) Buffer.BlockCopy(_win, (int)st, _vm, 0, (int)len);
                else { int part = WinSize - (int)st; Buffer.BlockCopy(_win, (int)st, _vm, 0, part); Buffer.BlockCopy(_win, 0, _vm, part, (int)end); }
                Run(flt, out int resultStart, out int resultSize);
                _stack[i] = null;
                while (i + 1 < _stack.Count)
                {
                    var next = _stack[i + 1];
                    // A chained filter must share the start and expect exactly the previous output
                    // size; its input is that output moved to _vm[0].
                    if (next == null || next.BlockStart != st || next.BlockLength != (uint)resultSize || next.NextWindow) break;
                    Buffer.BlockCopy(_vm, resultStart, _vm, 0, resultSize);
                    Run(next, out resultStart, out resultSize);
                    _stack[++i] = null;
                }
                Emit(_vm, resultStart, resultSize);
                // Plain output resumes after the filtered block.
                writtenBorder = (int)end;
                writeSize = (uint)((_unpPtr - writtenBorder) & WinMask);
            }
            WriteArea(writtenBorder, _unpPtr);
            _wrPtr = _unpPtr;
        }

        /// <summary>
        /// Copies byte by byte, so a distance shorter than the length repeats recent bytes:
        /// distance 1 with length 5 writes the last byte five times. Both positions wrap.
        /// </summary>
        private void CopyString(uint length, uint distance)
        {
            int src = _unpPtr - (int)distance;
            while (length-- > 0)
            {
                _win[_unpPtr] = _win[src++ & WinMask];
                _unpPtr = (_unpPtr + 1) & WinMask;
            }
        }

        /// <summary>
        /// Shifts the history down, dropping the oldest of the four distances.
        /// </summary>
        private void InsertOldDist(uint d)
        {
            _oldDist[3] = _oldDist[2]; _oldDist[2] = _oldDist[1];
            _oldDist[1] = _oldDist[0]; _oldDist[0] = d;
        }

        // ================= 파일 시작 / 읽기
        public void StartFile(Stream packed, long unpSize, bool solid)
        {
            // A non-solid file resets all history. A solid file keeps the window, distances,
            // tables, PPM model and filter types.
            if (!solid)
            {
                Array.Clear(_oldDist, 0, 4);
                _lastLength = 0; _unpPtr = _wrPtr = 0;
                _tablesRead = false;
                Array.Clear(_oldTable, 0, _oldTable.Length);
                _ppmEsc = 2; _ppmBlock = false;
                _filterTypes.Clear(); _oldFilterLen.Clear(); _lastFilter = 0;
            }
            // Pending filters never carry over from the previous file.
            _stack.Clear();
            _src = packed;
            _inAddr = _inBit = 0; _inLen = 0; _srcEnd = false;
            _destSize = unpSize; _written = 0;
            _qStart = _qLen = 0; _fileDone = false;
            Fill();
            // A failed table read marks the file done at once, so Read returns 0.
            if (!solid || !_tablesRead)
                if (!ReadTables()) _fileDone = true;
        }

        /// <summary>
        /// Decodes only while the queue is empty; it returns 0 only once the file is done and the
        /// queue is drained.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            while (_qLen == 0 && !_fileDone)
                Step();
            int n = Math.Min(count, _qLen);
            Buffer.BlockCopy(_q, _qStart, buffer, offset, n);
            _qStart += n; _qLen -= n;
            return n;
        }

        private void Step()
        {
            // 한 번에 최대 65536 바퀴, 큐가 65536 바이트 넘게 차면 나간다
            for (int spin = 0; spin < 65536 && !_fileDone; spin++)
            {
                // When Iter returns false, the file has ended or failed, so the remaining window
                // data is flushed once.
                if (!Iter())
                {
                    WriteBuf();
                    _fileDone = true;
                    return;
                }
                if (_qLen >= 65536) return;
            }
        }

        // 압축 해제 루프 한 바퀴
        private bool Iter()
        {
            // _unpPtr can step past the window end after a literal, so it is wrapped here before
            // use.
            _unpPtr &= WinMask;
            Fill();
            CheckOver();
            uint wrPtrDist = (uint)((_wrPtr - _unpPtr) & WinMask);
            // Flushes when _wrPtr is fewer than 260 bytes ahead of _unpPtr, or when 0x100000 or
            // more bytes are unflushed.
            if ((wrPtrDist < 260 && _wrPtr != _unpPtr) || ((_unpPtr - _wrPtr) & WinMask) >= 0x100000)
            {
                WriteBuf();
                // Decoding stops once output passes the declared size.
                if (_written > _destSize) return false;
            }

            if (_ppmBlock)
            {
                int c = PpmChar();
                if (c < 0) return false;
                // After the escape byte: 0 reads new tables, 2 or a failure ends the file, 3 reads
                // filter code, 4 is a long match and 5 repeats the last byte. Any other value, for
                // example 1, writes the escape byte itself as a literal.
                if (c == _ppmEsc)
                {
                    int c2 = PpmChar();
                    if (c2 == 0) return ReadTables();
                    if (c2 == 2 || c2 < 0) return false;
                    if (c2 == 3) return ReadVMCodePpm();
                    if (c2 == 4)
                    {
                        uint distance = 0, length = 0;
                        // Three distance bytes, high first, then a length byte. The bytes 00 01 00
                        // 05 copy 5+32 = 37 bytes from distance 0x100+2 = 258.
                        for (int i = 0; i < 4; i++)
                        {
                            int b = PpmChar();
                            if (b < 0) return false;
                            if (i == 3) length = (byte)b;
                            else distance = (distance << 8) + (byte)b;
                        }
                        CopyString(length + 32, distance + 2);
                        return true;
                    }
                    if (c2 == 5)
                    {
                        int len = PpmChar();
                        if (len < 0) return false;
                        CopyString((uint)(len + 4), 1);
                        return true;
                    }
                }
                _win[_unpPtr++] = (byte)c;
                return true;
            }

            uint mainSlot = Decode(LD);
            if (mainSlot < 256) { _win[_unpPtr++] = (byte)mainSlot; return true; }
            // Symbols 271 to 298 are full matches: length slot mainSlot-271, with base plus 3 plus
            // extra bits, then a distance slot from DD with base plus 1 plus extra bits.
            if (mainSlot >= 271)
            {
                mainSlot -= 271;
                uint length = LDecode[mainSlot] + 3u;
                int n = LBits[mainSlot];
                if (n > 0) { length += GetBits() >> (16 - n); AddBits(n); }
                uint distSlot = Decode(DD);
                uint distance = DDecode[distSlot] + 1;
                n = DBits[distSlot];
                if (n > 0)
                {
                    // Slots above 9 take any extra bits beyond 4 directly, and the low 4 bits come
                    // from LDD. For slot 10 (base 32, 4 bits), the distance is 33 plus the LDD
                    // value.
                    if (distSlot > 9)
                    {
                        if (n > 4) { distance += (GetBits() >> (20 - n)) << 4; AddBits(n - 4); }
                        if (_lowDistRep > 0) { _lowDistRep--; distance += _prevLowDist; }
                        else
                        {
                            uint dd = Decode(LDD);
                            // LDD symbol 16 reuses the previous low bits for this match and the
                            // next 15.
                            if (dd == 16) { _lowDistRep = LowDistRepCount - 1; distance += _prevLowDist; }
                            else { distance += dd; _prevLowDist = dd; }
                        }
                    }
                    else { distance += GetBits() >> (16 - n); AddBits(n); }
                }
                // Far matches get longer: +1 from distance 8192 (0x2000), and +2 from 262144
                // (0x40000).
                if (distance >= 0x2000) { length++; if (distance >= 0x40000) length++; }
                InsertOldDist(distance);
                _lastLength = length;
                CopyString(length, distance);
                return true;
            }
            // 256 ends the block, 257 adds a filter, and 258 repeats the last length at the newest
            // distance, doing nothing when no length exists yet.
            if (mainSlot == 256) return ReadEndOfBlock();
            if (mainSlot == 257) return ReadVMCode();
            if (mainSlot == 258) { if (_lastLength != 0) CopyString(_lastLength, _oldDist[0]); return true; }
            // Symbols 259 to 262 reuse distance 0 to 3 and move it to the front; the length comes
            // from RD with base plus 2.
            if (mainSlot < 263)
            {
                int idx = (int)mainSlot - 259;
                uint distance = _oldDist[idx];
                for (int i = idx; i > 0; i--) _oldDist[i] = _oldDist[i - 1];
                _oldDist[0] = distance;
                uint rep = Decode(RD);
                uint length = LDecode[rep] + 2u;
                int n = LBits[rep];
                if (n > 0) { length += GetBits() >> (16 - n); AddBits(n); }
                _lastLength = length;
                CopyString(length, distance);
                return true;
            }
            // Symbols 263 to 270 are two-byte matches at short distances from the SD tables.
            if (mainSlot < 272)
            {
                mainSlot -= 263;
                uint distance = SDDecode[mainSlot] + 1u;
                int n = SDBits[mainSlot];
                if (n > 0) { distance += GetBits() >> (16 - n); AddBits(n); }
                InsertOldDist(distance);
                _lastLength = 2;
                CopyString(2, distance);
                return true;
            }
            return true;
        }

        // ================= 보조 형식
        private sealed class Huff
        {
            public readonly ushort[] Num;
            public readonly int Max;
            /// <summary>
            /// Len[i] is the exclusive 16-bit limit for codes of length i or less, as built by
            /// MakeTable.
            /// </summary>
            public readonly uint[] Len = new uint[16];
            /// <summary>
            /// Pos[i] is the first Num index holding a symbol of length i.
            /// </summary>
            public readonly uint[] Pos = new uint[16];

            public Huff(int n)
            {
                Num = new ushort[n];
                Max = n;
            }
        }

        /// <summary>
        /// A pending filter: a window span, its type and register values, waiting for WriteBuf.
        /// </summary>
        private sealed class Filter
        {
            /// <summary>
            /// Window position where the filtered span starts; BlockLength is its size in bytes.
            /// </summary>
            public uint BlockStart;
            public uint BlockLength;
            /// <summary>
            /// True while the span belongs to the next pass of the window; WriteBuf skips it once.
            /// </summary>
            public bool NextWindow;
            public int Parent;
            public int Type;
            /// <summary>
            /// R[0] and R[1] carry filter parameters such as channel count or row width, and R[4]
            /// holds the block length.
            /// </summary>
            public readonly uint[] R = new uint[7];
        }

        // 필터 코드용 비트 리더
        private sealed class Bits
        {
            /// <summary>
            /// Reads filter records with the same MSB-first bit order as the main reader, over a
            /// byte array.
            /// </summary>
            private readonly byte[] _b;
            private int _addr, _bit;

            public Bits(byte[] b) { _b = b; }

            public int Addr { get { return _addr; } }

            /// <summary>
            /// Bytes past the array read as zero, so reads at the end of a record do not fail.
            /// </summary>
            private byte At(int i) { return i >= _b.Length ? (byte)0 : _b[i]; }

            public uint Get()
            {
                uint v = ((uint)At(_addr) << 16) | ((uint)At(_addr + 1) << 8) | At(_addr + 2);
                return (v >> (8 - _bit)) & 0xFFFF;
            }

            public void Add(int n) { n += _bit; _addr += n >> 3; _bit = n & 7; }

            /// <summary>
            /// Reports whether reading more bytes would reach offset 0x8000.
            /// </summary>
            public bool Over(int more) { return _addr + more >= 0x8000; }

            /// <summary>
            /// Reads a variable-length number chosen by its top two bits. 00 gives 4 bits and
            /// consumes 6; 00 0101 is 5. 01 gives 8 bits and consumes 10, unless the next 4 bits
            /// are zero, which gives 0xFFFFFF00 or'd with the following byte and consumes 14. 10
            /// gives 16 bits and 11 gives 32 bits, each after the 2-bit prefix.
            /// </summary>
            public uint Data()
            {
                uint data = Get();
                switch (data & 0xC000)
                {
                case 0:
                    Add(6);
                    return (data >> 10) & 0xF;
                case 0x4000:
                    if ((data & 0x3C00) == 0) { data = 0xFFFFFF00 | ((data >> 2) & 0xFF); Add(14); }
                    else { data = (data >> 6) & 0xFF; Add(10); }
                    return data;
                case 0x8000:
                    Add(2);
                    data = Get();
                    Add(16);
                    return data;
                default:
                    Add(2);
                    data = Get() << 16;
                    Add(16);
                    data |= Get();
                    Add(16);
                    return data;
                }
            }
        }
    }
}
