using System;

namespace GaltaLia
{
    /// <summary>
    /// PPMd variant H (Dmitry Shkarin's model) as 7z's PPMd coder and RAR 2.9's PPM blocks use
    /// it. The model is written once; two range decoders sit on top of it: 7z's (Start7z /
    /// DecodeSymbol7z) and RAR's carry-less one (StartRar / DecodeSymbolRar).
    ///
    /// Everything lives in one byte array, addressed by offsets (0 means none). The low part is
    /// the text area, where the raw symbols go; the high part is cut into 12-byte units that
    /// hold contexts and symbol tables:
    ///   state   (6 bytes):  Symbol, Freq, Successor (4 bytes)
    ///   context (12 bytes): NumStats (2), SummFreq (2), Stats (4), Suffix (4)
    /// A context with one symbol keeps that state in place of SummFreq and Stats, at offset 2.
    /// When memory runs out the whole model starts over. The allocator must behave exactly as
    /// the packer's did, because the moment memory runs out decides when the restart happens.
    /// </summary>
    public sealed class Ppmd7 : IDisposable
    {
        const int MaxO = 64, UnitSize = 12, NumIndexes = 38, MaxFreq = 124;
        const int IntBits = 7, PeriodBits = 7, BinScale = 1 << (IntBits + PeriodBits);
        const uint TopValue = 1u << 24, BotValue = 1u << 15;
        const int DummySee = 25 * 16;

        static readonly byte[] ExpEscape = { 25, 14, 9, 7, 5, 5, 4, 4, 4, 3, 3, 3, 2, 2, 2, 2 };
        static readonly ushort[] InitBinEsc = { 0x3CDD, 0x1F3F, 0x59BF, 0x48F3, 0x64A1, 0x5ABC, 0x6632, 0x6051 };
        static readonly byte[] Indx2Units = new byte[NumIndexes];
        static readonly byte[] Units2Indx = new byte[128];
        static readonly byte[] NS2Indx = new byte[256];
        static readonly byte[] NS2BSIndx = new byte[256];
        static readonly byte[] HB2Flag = new byte[256];

        static Ppmd7()
        {
            // Block sizes in units by index: 1,2,3,4, 6,8,10,12, 15,18,21,24, 28,32,...,128.
            for (int i = 0, k = 0; i < NumIndexes; i++)
            {
                int step = i >= 12 ? 4 : (i >> 2) + 1;
                do { Units2Indx[k++] = (byte)i; } while (--step != 0);
                Indx2Units[i] = (byte)k;
            }
            NS2BSIndx[0] = 0;
            NS2BSIndx[1] = 2;
            for (int i = 2; i < 11; i++) NS2BSIndx[i] = 4;
            for (int i = 11; i < 256; i++) NS2BSIndx[i] = 6;
            // 0,1,2 then runs of growing length: 3 once, 4 twice, 5 three times and so on.
            for (int i = 0; i < 3; i++) NS2Indx[i] = (byte)i;
            for (int i = 3, m = 3, k = 1; i < 256; i++)
            {
                NS2Indx[i] = (byte)m;
                if (--k == 0) k = ++m - 2;
            }
            for (int i = 0x40; i < 256; i++) HB2Flag[i] = 8;
        }

        byte[] _mem;
        readonly int _size, _align;
        readonly int _maxOrder;
        int _minContext, _maxContext, _foundState;
        int _orderFall, _initEsc, _prevSuccess, _hiBitsFlag, _runLength, _initRL;
        int _glueCount, _loUnit, _hiUnit, _text, _unitsStart;
        readonly int[] _freeList = new int[NumIndexes];
        // SEE contexts 25 x 16 plus one dummy at the end.
        readonly ushort[] _seeSumm = new ushort[DummySee + 1];
        readonly byte[] _seeShift = new byte[DummySee + 1];
        readonly byte[] _seeCount = new byte[DummySee + 1];
        readonly ushort[] _binSumm = new ushort[128 * 64];
        readonly int[] _ps = new int[MaxO];
        readonly int[] _found = new int[256];
        readonly int[] _mask = new int[256];
        int _maskStamp;

        Func<int> _in;
        bool _rar;
        uint _range, _code, _low;

        /// <summary>A model of order 2..64 in memSize bytes, ready to decode.</summary>
        public Ppmd7(uint memSize, int order)
        {
            if (order < 2 || order > MaxO || memSize < (1u << 11) || memSize > 0x7FFFFF00u)
                throw new System.IO.InvalidDataException("PPMd 설정이 잘못됐습니다.");
            _size = (int)memSize;
            _align = 4 - (_size & 3);
            // One spare unit past the end serves as the list head while free blocks are glued.
            _mem = new byte[_align + _size + UnitSize];
            _maxOrder = order;
            RestartModel();
            _seeShift[DummySee] = PeriodBits;
            _seeCount[DummySee] = 64;
        }

        public void Dispose()
        {
            _mem = null;
            _in = null;
        }

        // ---------------- 7z range decoder

        /// <summary>Starts 7z's range decoder: a zero byte then four code bytes.</summary>
        public bool Start7z(Func<int> getByte)
        {
            _in = getByte;
            _rar = false;
            _range = 0xFFFFFFFF;
            _code = 0;
            _low = 0;
            if (getByte() != 0) return false;
            for (int i = 0; i < 4; i++) _code = _code << 8 | (uint)getByte();
            return _code < 0xFFFFFFFF;
        }

        /// <summary>The next byte, -1 at an end mark, -2 on damaged data.</summary>
        public int DecodeSymbol7z()
        {
            try { return DecodeSymbol(); }
            catch (IndexOutOfRangeException) { return -2; }
            catch (DivideByZeroException) { return -2; }
        }

        // ---------------- RAR 2.9 range decoder

        /// <summary>
        /// Starts RAR's range decoder on four code bytes. A PPM block that does not reset the
        /// model calls this again; the model then goes on where it was.
        /// </summary>
        public void StartRar(Func<int> getByte)
        {
            _in = getByte;
            _rar = true;
            _low = 0;
            _code = 0;
            _range = 0xFFFFFFFF;
            for (int i = 0; i < 4; i++) _code = _code << 8 | (uint)getByte();
        }

        /// <summary>The next byte, or -1 when the data is damaged or the model ends.</summary>
        public int DecodeSymbolRar()
        {
            if (_mem == null) return -1;
            try
            {
                int c = DecodeSymbol();
                return c < 0 ? -1 : c;
            }
            catch (IndexOutOfRangeException) { return -1; }
            catch (DivideByZeroException) { return -1; }
        }

        // The coders differ: 7z keeps Code relative to the bottom of the range, RAR keeps Low
        // and Code apart and renormalises without carries (Subbotin's coder): when the range
        // falls below 2^15 and the top byte of Low is still open, the range is cut down to
        // reach the next 2^15 boundary of Low.

        uint GetThreshold(uint total)
        {
            _range /= total;
            return _rar ? (_code - _low) / _range : _code / _range;
        }

        void Decode(uint start, uint size)
        {
            if (_rar)
            {
                _low += start * _range;
                _range *= size;
                for (;;)
                {
                    if ((_low ^ (_low + _range)) >= TopValue)
                    {
                        if (_range >= BotValue) break;
                        _range = (0u - _low) & (BotValue - 1);
                    }
                    _code = _code << 8 | (uint)_in();
                    _range <<= 8;
                    _low <<= 8;
                }
            }
            else
            {
                _code -= start * _range;
                _range *= size;
                Normalize7z();
            }
        }

        void Normalize7z()
        {
            if (_range < TopValue)
            {
                _code = _code << 8 | (uint)_in();
                _range <<= 8;
                if (_range < TopValue)
                {
                    _code = _code << 8 | (uint)_in();
                    _range <<= 8;
                }
            }
        }

        /// <summary>Decodes one binary choice where size0 out of total means 0.</summary>
        int DecodeBit(uint size0, uint total)
        {
            if (_rar)
            {
                if (GetThreshold(total) < size0) { Decode(0, size0); return 0; }
                Decode(size0, total - size0);
                return 1;
            }
            // 7z gives symbol 1 the rest of the range rather than (range / total) * size1.
            uint bound = (_range / total) * size0;
            int bit;
            if (_code < bound)
            {
                _range = bound;
                bit = 0;
            }
            else
            {
                _code -= bound;
                _range -= bound;
                bit = 1;
            }
            Normalize7z();
            return bit;
        }

        // ---------------- memory helpers (little endian, as the units are laid out)

        int U16(int o) { return _mem[o] | _mem[o + 1] << 8; }
        void SetU16(int o, int v) { _mem[o] = (byte)v; _mem[o + 1] = (byte)(v >> 8); }
        int I32(int o) { return _mem[o] | _mem[o + 1] << 8 | _mem[o + 2] << 16 | _mem[o + 3] << 24; }
        void SetI32(int o, int v)
        {
            _mem[o] = (byte)v;
            _mem[o + 1] = (byte)(v >> 8);
            _mem[o + 2] = (byte)(v >> 16);
            _mem[o + 3] = (byte)(v >> 24);
        }

        int NumStats(int c) { return U16(c); }
        int SummFreq(int c) { return U16(c + 2); }
        int Stats(int c) { return I32(c + 4); }
        int Suffix(int c) { return I32(c + 8); }
        int Successor(int s) { return I32(s + 2); }

        void CopyState(int from, int to) { Buffer.BlockCopy(_mem, from, _mem, to, 6); }

        void SwapStates(int a, int b)
        {
            for (int i = 0; i < 6; i++)
            {
                byte t = _mem[a + i];
                _mem[a + i] = _mem[b + i];
                _mem[b + i] = t;
            }
        }

        // ---------------- sub-allocator
        // Free blocks of each size class sit in a singly linked list whose link is the first
        // four bytes of the block.

        void InsertNode(int node, int indx)
        {
            SetI32(node, _freeList[indx]);
            _freeList[indx] = node;
        }

        int RemoveNode(int indx)
        {
            int node = _freeList[indx];
            _freeList[indx] = I32(node);
            return node;
        }

        /// <summary>Frees the part of a block beyond its first I2U(newIndx) units.</summary>
        void SplitBlock(int ptr, int oldIndx, int newIndx)
        {
            int nu = Indx2Units[oldIndx] - Indx2Units[newIndx];
            ptr += Indx2Units[newIndx] * UnitSize;
            int i = Units2Indx[nu - 1];
            if (Indx2Units[i] != nu)
            {
                // No class fits exactly: for example 5 units go as 4 + 1.
                int k = Indx2Units[--i];
                InsertNode(ptr + k * UnitSize, nu - k - 1);
            }
            InsertNode(ptr, i);
        }

        /// <summary>
        /// Joins free blocks that lie next to each other and files them again by size. A node
        /// is Stamp (2), NU (2), Next (4), Prev (4); Stamp 0 marks a free block, and used blocks
        /// never start with two zero bytes. The walk order follows the original coder.
        /// </summary>
        void GlueFreeBlocks()
        {
            int head = _align + _size;
            int n = head;
            _glueCount = 255;
            for (int i = 0; i < NumIndexes; i++)
            {
                int nu = Indx2Units[i];
                int next = _freeList[i];
                _freeList[i] = 0;
                while (next != 0)
                {
                    int node = next;
                    SetI32(node + 4, n);
                    SetI32(n + 8, node);
                    n = node;
                    next = I32(node);
                    SetU16(node, 0);
                    SetU16(node + 2, nu);
                }
            }
            SetU16(head, 1);
            SetI32(head + 4, n);
            SetI32(n + 8, head);
            if (_loUnit != _hiUnit) SetU16(_loUnit, 1);

            while (n != head)
            {
                int node = n;
                int nu = U16(node + 2);
                for (;;)
                {
                    int node2 = node + nu * UnitSize;
                    nu += U16(node2 + 2);
                    if (U16(node2) != 0 || nu >= 0x10000) break;
                    int prev2 = I32(node2 + 8), next2 = I32(node2 + 4);
                    SetI32(prev2 + 4, next2);
                    SetI32(next2 + 8, prev2);
                    SetU16(node + 2, nu);
                }
                n = I32(node + 4);
            }

            for (n = I32(head + 4); n != head;)
            {
                int node = n;
                int next = I32(node + 4);
                int nu = U16(node + 2);
                for (; nu > 128; nu -= 128, node += 128 * UnitSize) InsertNode(node, NumIndexes - 1);
                int i = Units2Indx[nu - 1];
                if (Indx2Units[i] != nu)
                {
                    int k = Indx2Units[--i];
                    InsertNode(node + k * UnitSize, nu - k - 1);
                }
                InsertNode(node, i);
                n = next;
            }
        }

        int AllocUnitsRare(int indx)
        {
            if (_glueCount == 0)
            {
                GlueFreeBlocks();
                if (_freeList[indx] != 0) return RemoveNode(indx);
            }
            int i = indx;
            do
            {
                if (++i == NumIndexes)
                {
                    // Nothing big enough is free: take the units from the top of the text area.
                    int bytes = Indx2Units[indx] * UnitSize;
                    _glueCount--;
                    if (_unitsStart - _text > bytes)
                    {
                        _unitsStart -= bytes;
                        return _unitsStart;
                    }
                    return 0;
                }
            }
            while (_freeList[i] == 0);
            int r = RemoveNode(i);
            SplitBlock(r, i, indx);
            return r;
        }

        int AllocUnits(int indx)
        {
            if (_freeList[indx] != 0) return RemoveNode(indx);
            int bytes = Indx2Units[indx] * UnitSize;
            if (bytes <= _hiUnit - _loUnit)
            {
                int r = _loUnit;
                _loUnit += bytes;
                return r;
            }
            return AllocUnitsRare(indx);
        }

        int ShrinkUnits(int oldPtr, int oldNU, int newNU)
        {
            int i0 = Units2Indx[oldNU - 1], i1 = Units2Indx[newNU - 1];
            if (i0 == i1) return oldPtr;
            if (_freeList[i1] != 0)
            {
                int ptr = RemoveNode(i1);
                Buffer.BlockCopy(_mem, oldPtr, _mem, ptr, newNU * UnitSize);
                InsertNode(oldPtr, i0);
                return ptr;
            }
            SplitBlock(oldPtr, i0, i1);
            return oldPtr;
        }

        // ---------------- model

        void RestartModel()
        {
            Array.Clear(_freeList, 0, NumIndexes);
            _text = _align;
            _hiUnit = _text + _size;
            // About 7/8 of the memory, in whole units, is for units and the rest for text. For
            // example 16 MB (16777216) gives 16777216 / 8 / 12 * 7 = 1223334 units
            // (14680008 bytes), leaving 2097208 bytes of text.
            _loUnit = _unitsStart = _hiUnit - _size / 8 / UnitSize * 7 * UnitSize;
            _glueCount = 0;

            _orderFall = _maxOrder;
            _runLength = _initRL = -(_maxOrder < 12 ? _maxOrder : 12) - 1;
            _prevSuccess = 0;

            _hiUnit -= UnitSize;
            _minContext = _maxContext = _hiUnit;
            SetI32(_minContext + 8, 0);
            SetU16(_minContext, 256);
            SetU16(_minContext + 2, 256 + 1);
            _foundState = _loUnit;
            SetI32(_minContext + 4, _loUnit);
            for (int i = 0; i < 256; i++)
            {
                int s = _loUnit + i * 6;
                _mem[s] = (byte)i;
                _mem[s + 1] = 1;
                SetI32(s + 2, 0);
            }
            _loUnit += 256 / 2 * UnitSize;

            for (int i = 0; i < 128; i++)
                for (int k = 0; k < 8; k++)
                {
                    ushort v = (ushort)(BinScale - InitBinEsc[k] / (i + 2));
                    for (int m = 0; m < 64; m += 8) _binSumm[i * 64 + k + m] = v;
                }
            for (int i = 0; i < 25; i++)
                for (int k = 0; k < 16; k++)
                {
                    int s = i * 16 + k;
                    _seeShift[s] = PeriodBits - 4;
                    _seeSumm[s] = (ushort)((5 * i + 10) << (PeriodBits - 4));
                    _seeCount[s] = 4;
                }
        }

        /// <summary>
        /// Builds the chain of order+1 contexts for the symbol just seen. The states that still
        /// point at raw text (the same upBranch) get a new one-symbol context each.
        /// </summary>
        int CreateSuccessors(bool skip)
        {
            int c = _minContext;
            int upBranch = Successor(_foundState);
            int fSym = _mem[_foundState];
            int numPs = 0;
            if (!skip) _ps[numPs++] = _foundState;
            while (Suffix(c) != 0)
            {
                c = Suffix(c);
                int s;
                if (NumStats(c) != 1)
                {
                    s = Stats(c);
                    while (_mem[s] != fSym) s += 6;
                }
                else s = c + 2;
                int succ = Successor(s);
                if (succ != upBranch)
                {
                    c = succ;
                    if (numPs == 0) return c;
                    break;
                }
                if (numPs >= MaxO) return 0;
                _ps[numPs++] = s;
            }
            if (numPs == 0) return c;

            byte upSym = _mem[upBranch];
            int upSucc = upBranch + 1;
            int upFreq;
            if (NumStats(c) == 1) upFreq = _mem[c + 3];
            else
            {
                int s = Stats(c);
                while (_mem[s] != upSym) s += 6;
                uint cf = (uint)_mem[s + 1] - 1;
                uint s0 = (uint)SummFreq(c) - (uint)NumStats(c) - cf;
                upFreq = 1 + (int)(2 * cf <= s0 ? (5 * cf > s0 ? 1u : 0u) : (2 * cf + 3 * s0 - 1) / (2 * s0));
            }
            do
            {
                int c1;
                if (_hiUnit != _loUnit) c1 = _hiUnit -= UnitSize;
                else if (_freeList[0] != 0) c1 = RemoveNode(0);
                else
                {
                    c1 = AllocUnitsRare(0);
                    if (c1 == 0) return 0;
                }
                SetU16(c1, 1);
                _mem[c1 + 2] = upSym;
                _mem[c1 + 3] = (byte)upFreq;
                SetI32(c1 + 4, upSucc);
                SetI32(c1 + 8, c);
                SetI32(_ps[--numPs] + 2, c1);
                c = c1;
            }
            while (numPs != 0);
            return c;
        }

        void UpdateModel()
        {
            int fs = _foundState;
            int fSym = _mem[fs], fFreq = _mem[fs + 1];
            int fSuccessor = Successor(fs);

            // The symbol also gains a little in the next shorter context.
            if (fFreq < MaxFreq / 4 && Suffix(_minContext) != 0)
            {
                int c = Suffix(_minContext);
                if (NumStats(c) == 1)
                {
                    if (_mem[c + 3] < 32) _mem[c + 3]++;
                }
                else
                {
                    int s = Stats(c);
                    if (_mem[s] != fSym)
                    {
                        do { s += 6; } while (_mem[s] != fSym);
                        if (_mem[s + 1] >= _mem[s - 5])
                        {
                            SwapStates(s, s - 6);
                            s -= 6;
                        }
                    }
                    if (_mem[s + 1] < MaxFreq - 9)
                    {
                        _mem[s + 1] += 2;
                        SetU16(c + 2, SummFreq(c) + 2);
                    }
                }
            }

            if (_orderFall == 0)
            {
                _minContext = _maxContext = CreateSuccessors(true);
                if (_minContext == 0)
                {
                    RestartModel();
                    return;
                }
                SetI32(_foundState + 2, _minContext);
                return;
            }

            _mem[_text++] = (byte)fSym;
            int successor = _text;
            if (_text >= _unitsStart)
            {
                RestartModel();
                return;
            }

            if (fSuccessor != 0)
            {
                // A successor at or below the text pointer is raw text, not a context yet.
                if (fSuccessor <= successor)
                {
                    int cs = CreateSuccessors(false);
                    if (cs == 0)
                    {
                        RestartModel();
                        return;
                    }
                    fSuccessor = cs;
                }
                if (--_orderFall == 0)
                {
                    successor = fSuccessor;
                    if (_maxContext != _minContext) _text--;
                }
            }
            else
            {
                SetI32(fs + 2, successor);
                fSuccessor = _minContext;
            }

            int ns = NumStats(_minContext);
            uint s0 = (uint)(SummFreq(_minContext) - ns - (fFreq - 1));

            // Add the symbol to every longer context where it was not found.
            for (int c = _maxContext; c != _minContext; c = Suffix(c))
            {
                int ns1 = NumStats(c);
                if (ns1 != 1)
                {
                    if ((ns1 & 1) == 0)
                    {
                        // The table is full to its last unit: move it to a block one unit larger.
                        int oldNU = ns1 >> 1;
                        int i = Units2Indx[oldNU - 1];
                        if (i != Units2Indx[oldNU])
                        {
                            int ptr = AllocUnits(i + 1);
                            if (ptr == 0)
                            {
                                RestartModel();
                                return;
                            }
                            int oldPtr = Stats(c);
                            Buffer.BlockCopy(_mem, oldPtr, _mem, ptr, oldNU * UnitSize);
                            InsertNode(oldPtr, i);
                            SetI32(c + 4, ptr);
                        }
                    }
                    int sf0 = SummFreq(c);
                    sf0 += (2 * ns1 < ns ? 1 : 0) + 2 * ((4 * ns1 <= ns ? 1 : 0) & (sf0 <= 8 * ns1 ? 1 : 0));
                    SetU16(c + 2, sf0);
                }
                else
                {
                    int s = AllocUnits(0);
                    if (s == 0)
                    {
                        RestartModel();
                        return;
                    }
                    CopyState(c + 2, s);
                    SetI32(c + 4, s);
                    int f = _mem[s + 1];
                    f = f < MaxFreq / 4 - 1 ? f * 2 : MaxFreq - 4;
                    _mem[s + 1] = (byte)f;
                    SetU16(c + 2, f + _initEsc + (ns > 3 ? 1 : 0));
                }
                uint summ = (uint)SummFreq(c);
                uint cf = 2 * (uint)fFreq * (summ + 6);
                uint sf = s0 + summ;
                if (cf < 6 * sf)
                {
                    cf = 1 + (cf > sf ? 1u : 0u) + (cf >= 4 * sf ? 1u : 0u);
                    SetU16(c + 2, (int)summ + 3);
                }
                else
                {
                    cf = 4 + (cf >= 9 * sf ? 1u : 0u) + (cf >= 12 * sf ? 1u : 0u) + (cf >= 15 * sf ? 1u : 0u);
                    SetU16(c + 2, (int)(summ + cf));
                }
                int st = Stats(c) + ns1 * 6;
                _mem[st] = (byte)fSym;
                _mem[st + 1] = (byte)cf;
                SetI32(st + 2, successor);
                SetU16(c, ns1 + 1);
            }
            _maxContext = _minContext = fSuccessor;
        }

        /// <summary>
        /// Halves the counts of the current context (the found symbol first gets 4 more and
        /// moves to the front), keeps the table sorted, and drops symbols that fall to 0.
        /// </summary>
        void Rescale()
        {
            int mc = _minContext;
            int stats = Stats(mc);
            int s = _foundState;
            if (s != stats)
            {
                byte sym = _mem[s], fr = _mem[s + 1];
                int succ = Successor(s);
                Buffer.BlockCopy(_mem, stats, _mem, stats + 6, s - stats);
                s = stats;
                _mem[s] = sym;
                _mem[s + 1] = fr;
                SetI32(s + 2, succ);
            }
            int escFreq = SummFreq(mc) - _mem[s + 1];
            int adder = _orderFall != 0 ? 1 : 0;
            _mem[s + 1] = (byte)((_mem[s + 1] + 4 + adder) >> 1);
            int sumFreq = _mem[s + 1];
            int i = NumStats(mc) - 1;
            do
            {
                s += 6;
                escFreq -= _mem[s + 1];
                _mem[s + 1] = (byte)((_mem[s + 1] + adder) >> 1);
                sumFreq += _mem[s + 1];
                if (_mem[s + 1] > _mem[s - 5])
                {
                    byte sym = _mem[s], fr = _mem[s + 1];
                    int succ = Successor(s);
                    int s1 = s;
                    do
                    {
                        CopyState(s1 - 6, s1);
                        s1 -= 6;
                    }
                    while (s1 != stats && fr > _mem[s1 - 5]);
                    _mem[s1] = sym;
                    _mem[s1 + 1] = fr;
                    SetI32(s1 + 2, succ);
                }
            }
            while (--i != 0);

            if (_mem[s + 1] == 0)
            {
                int numStats = NumStats(mc);
                i = 0;
                do
                {
                    i++;
                    s -= 6;
                }
                while (_mem[s + 1] == 0);
                escFreq += i;
                int newNs = numStats - i;
                SetU16(mc, newNs);
                if (newNs == 1)
                {
                    byte sym = _mem[stats];
                    int fr = _mem[stats + 1];
                    int succ = Successor(stats);
                    do
                    {
                        fr -= fr >> 1;
                        escFreq >>= 1;
                    }
                    while (escFreq > 1);
                    InsertNode(stats, Units2Indx[((numStats + 1) >> 1) - 1]);
                    _foundState = mc + 2;
                    _mem[mc + 2] = sym;
                    _mem[mc + 3] = (byte)fr;
                    SetI32(mc + 4, succ);
                    return;
                }
                int n0 = (numStats + 1) >> 1, n1 = (newNs + 1) >> 1;
                if (n0 != n1) SetI32(mc + 4, ShrinkUnits(stats, n0, n1));
            }
            SetU16(mc + 2, sumFreq + escFreq - (escFreq >> 1));
            _foundState = Stats(mc);
        }

        /// <summary>Moves to the found state's successor if it is a real context, else learns.</summary>
        void NextContext()
        {
            int c = Successor(_foundState);
            if (_orderFall == 0 && c > _text) _minContext = _maxContext = c;
            else UpdateModel();
        }

        void Update1()
        {
            int s = _foundState;
            _mem[s + 1] += 4;
            SetU16(_minContext + 2, SummFreq(_minContext) + 4);
            if (_mem[s + 1] > _mem[s - 5])
            {
                SwapStates(s, s - 6);
                _foundState = s -= 6;
                if (_mem[s + 1] > MaxFreq) Rescale();
            }
            NextContext();
        }

        void Update1First()
        {
            int s = _foundState;
            _prevSuccess = 2 * _mem[s + 1] > SummFreq(_minContext) ? 1 : 0;
            _runLength += _prevSuccess;
            SetU16(_minContext + 2, SummFreq(_minContext) + 4);
            _mem[s + 1] += 4;
            if (_mem[s + 1] > MaxFreq) Rescale();
            NextContext();
        }

        void Update2()
        {
            int s = _foundState;
            _mem[s + 1] += 4;
            SetU16(_minContext + 2, SummFreq(_minContext) + 4);
            if (_mem[s + 1] > MaxFreq) Rescale();
            _runLength = _initRL;
            UpdateModel();
        }

        void NewMask()
        {
            if (++_maskStamp == int.MaxValue)
            {
                Array.Clear(_mask, 0, 256);
                _maskStamp = 1;
            }
        }

        /// <summary>
        /// Picks the SEE context that estimates the escape count for a context whose symbols are
        /// partly masked, and returns its index with the estimate.
        /// </summary>
        int MakeEscFreq(int numMasked, out uint escFreq)
        {
            int mc = _minContext;
            int ns = NumStats(mc);
            if (ns == 256)
            {
                escFreq = 1;
                return DummySee;
            }
            int nonMasked = ns - numMasked;
            // 7-Zip compares without sign and RAR with sign; they differ only when the suffix
            // has fewer symbols than this context, and each side must match its own packer.
            int diff = NumStats(Suffix(mc)) - ns;
            bool fewer = _rar ? nonMasked < diff : (uint)nonMasked < (uint)diff;
            int see = NS2Indx[nonMasked - 1] * 16
                + (fewer ? 1 : 0)
                + 2 * (SummFreq(mc) < 11 * ns ? 1 : 0)
                + 4 * (numMasked > nonMasked ? 1 : 0)
                + _hiBitsFlag;
            int r = _seeSumm[see] >> _seeShift[see];
            _seeSumm[see] = (ushort)(_seeSumm[see] - r);
            escFreq = (uint)(r + (r == 0 ? 1 : 0));
            return see;
        }

        int DecodeSymbol()
        {
            int mc = _minContext;
            int numMasked;
            if (NumStats(mc) != 1)
            {
                int s = Stats(mc);
                uint summ = (uint)SummFreq(mc);
                uint count = GetThreshold(summ);
                if (count >= summ) return -2;
                uint hiCnt = _mem[s + 1];
                if (count < hiCnt)
                {
                    Decode(0, hiCnt);
                    _foundState = s;
                    int sym = _mem[s];
                    Update1First();
                    return sym;
                }
                _prevSuccess = 0;
                int i = NumStats(mc) - 1;
                do
                {
                    s += 6;
                    hiCnt += _mem[s + 1];
                    if (hiCnt > count)
                    {
                        Decode(hiCnt - _mem[s + 1], _mem[s + 1]);
                        _foundState = s;
                        int sym = _mem[s];
                        Update1();
                        return sym;
                    }
                }
                while (--i != 0);
                _hiBitsFlag = HB2Flag[_mem[_foundState]];
                Decode(hiCnt, summ - hiCnt);
                NewMask();
                numMasked = NumStats(mc);
                for (int k = 0, t = Stats(mc); k < numMasked; k++, t += 6) _mask[_mem[t]] = _maskStamp;
            }
            else
            {
                // A one-symbol context: a binary choice with an adaptive probability chosen by
                // the symbol's count, the previous outcome, the parent's size and the run length.
                int os = mc + 2;
                _hiBitsFlag = HB2Flag[_mem[_foundState]];
                int bi = (_mem[os + 1] - 1) * 64
                    + _prevSuccess
                    + NS2BSIndx[NumStats(Suffix(mc)) - 1]
                    + _hiBitsFlag
                    + 2 * HB2Flag[_mem[os]]
                    + ((_runLength >> 26) & 0x20);
                int prob = _binSumm[bi];
                if (DecodeBit((uint)prob, BinScale) == 0)
                {
                    _binSumm[bi] = (ushort)(prob + (1 << IntBits) - ((prob + (1 << (PeriodBits - 2))) >> PeriodBits));
                    _foundState = os;
                    int sym = _mem[os];
                    _mem[os + 1] = (byte)(_mem[os + 1] + (_mem[os + 1] < 128 ? 1 : 0));
                    _prevSuccess = 1;
                    _runLength++;
                    NextContext();
                    return sym;
                }
                prob -= (prob + (1 << (PeriodBits - 2))) >> PeriodBits;
                _binSumm[bi] = (ushort)prob;
                _initEsc = ExpEscape[prob >> 10];
                NewMask();
                _mask[_mem[os]] = _maskStamp;
                _prevSuccess = 0;
                numMasked = 1;
            }

            // Escape: go to shorter contexts, leaving out the symbols already ruled out.
            for (;;)
            {
                do
                {
                    _orderFall++;
                    int suf = Suffix(_minContext);
                    if (suf == 0) return -1;
                    _minContext = suf;
                }
                while (NumStats(_minContext) == numMasked);
                mc = _minContext;
                int ns = NumStats(mc);
                int num = ns - numMasked;
                if (num <= 0) return -2;
                uint hiCnt = 0;
                int n = 0;
                for (int k = 0, t = Stats(mc); n != num; k++, t += 6)
                {
                    if (k == ns) return -2;
                    if (_mask[_mem[t]] == _maskStamp) continue;
                    hiCnt += _mem[t + 1];
                    _found[n++] = t;
                }
                uint freqSum;
                int see = MakeEscFreq(numMasked, out freqSum);
                freqSum += hiCnt;
                uint count = GetThreshold(freqSum);
                if (count < hiCnt)
                {
                    uint hi = 0;
                    int s;
                    int k = 0;
                    for (;;)
                    {
                        s = _found[k];
                        hi += _mem[s + 1];
                        if (hi > count) break;
                        k++;
                    }
                    Decode(hi - _mem[s + 1], _mem[s + 1]);
                    if (_seeShift[see] < PeriodBits && --_seeCount[see] == 0)
                    {
                        _seeSumm[see] = (ushort)(_seeSumm[see] << 1);
                        _seeCount[see] = (byte)(3 << _seeShift[see]++);
                    }
                    _foundState = s;
                    int sym = _mem[s];
                    Update2();
                    return sym;
                }
                if (count >= freqSum) return -2;
                Decode(hiCnt, freqSum - hiCnt);
                _seeSumm[see] = (ushort)(_seeSumm[see] + freqSum);
                for (int k = 0; k < n; k++) _mask[_mem[_found[k]]] = _maskStamp;
                numMasked = ns;
            }
        }
    }
}
