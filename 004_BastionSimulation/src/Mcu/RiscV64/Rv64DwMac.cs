/*
 * Emulates an Ethernet MAC whose DMA engine walks descriptor rings in guest memory through
 * Rv64Bus, sending assembled frames onto a VirtualLan and writing received frames into buffers the
 * program has handed over. Register accesses funnel through ReadWord and WriteWord on 32-bit
 * words; some writes trigger work, so poll demands, ring and mode changes start ProcessTx or
 * DrainBacklog. The DMA status and interrupt-enable words drive the interrupt line through Update.
 * Received frames are filtered, held in a bounded backlog and copied out only when reception is
 * running and a descriptor is owned by the DMA.
 */
namespace Bastion.Simulation.Mcu.RiscV64;

/// <summary>
/// DesignWare GMAC with descriptor-ring DMA. Frames travel over the attached virtual LAN.
/// The PHY at MDIO address 1 reports auto-negotiation already finished, so the link comes
/// up without any negotiation traffic.
/// </summary>
public sealed class Rv64DwMac : IRv64Device, IVirtualNic
{
	private const uint Own = 0x8000_0000;
	private const uint TxInterruptOnCompletion = 0x8000_0000;
	private const uint TxLastSegment = 0x4000_0000;
	private const uint TxFirstSegment = 0x2000_0000;
	private const uint TxEndRing = 1u << 25;
	private const uint TxChained = 1u << 24;
	private const uint RxFirst = 1 << 9;
	private const uint RxLast = 1 << 8;
	private const uint RxDisableInterrupt = 0x8000_0000;
	private const uint RxEndRing = 1u << 25;
	private const uint RxChained = 1u << 24;

	private const uint DmaTi = 1 << 0, DmaTu = 1 << 2, DmaRi = 1 << 6, DmaRu = 1 << 7;
	private const uint DmaEri = 1 << 14, DmaEti = 1 << 10;
	private const uint DmaTps = 1 << 1, DmaTjt = 1 << 3, DmaOvf = 1 << 4, DmaUnf = 1 << 5;
	private const uint DmaRps = 1 << 8, DmaRwt = 1 << 9, DmaFbi = 1 << 13;
	private const uint DmaAis = 1 << 15, DmaNis = 1 << 16;
	private const uint NormalMask = DmaTi | DmaTu | DmaRi | DmaEri | DmaEti;
	private const uint AbnormalMask = DmaTps | DmaTjt | DmaOvf | DmaUnf | DmaRu | DmaRps | DmaRwt | DmaFbi;
	private const int PhyAddress = 1;

	/// <summary>
	/// Register file for offsets 0 to 0x10FF as 32-bit words; words with side effects keep their
	/// live value in the fields below instead.
	/// </summary>
	private readonly uint[] _reg = new uint[1088];
	private readonly Queue<byte[]> _backlog = new();
	private readonly ushort[] _phy = new ushort[32];
	private readonly Rv64Bus _bus;
	private readonly Action<bool> _irq;
	private readonly List<byte> _frame = new();
	private uint _status, _interruptEnable, _txBase, _rxBase, _txCurrent, _rxCurrent;
	private bool _txRunning, _rxRunning;

	public VirtualLan Lan { get; }
	public Action<string>? DebugLog { get; set; }
	public long FramesSent { get; private set; }
	public long FramesReceived { get; private set; }

	public Rv64DwMac(Rv64Bus bus, VirtualLan lan, Action<bool> irq)
	{
		_bus = bus;
		Lan = lan;
		_irq = irq;
		_reg[8] = 0x37;
		_phy[0] = 0x3100;
		_phy[1] = 0x796D;
		_phy[2] = 0x1234;
		_phy[3] = 0x5678;
		_phy[4] = 0x01E1;
		_phy[5] = 0x45E1;
		lan.Attach(this);
	}

	public byte[] Mac
	{
		get
		{
			// Address bytes come from the words at 0x44 (low) and 0x40 (high) in little-endian
			// order: lo 0x44332211 with hi 0x6655 gives 11:22:33:44:55:66.
			uint hi = _reg[16], lo = _reg[17];
			return [(byte)lo, (byte)(lo >> 8), (byte)(lo >> 16), (byte)(lo >> 24), (byte)hi, (byte)(hi >> 8)];
		}
	}

	private uint StatusRegister()
	{
		// Summary bits are never stored in _status; each read derives them, so NIS is set while
		// any normal cause is pending and AIS while any abnormal one is.
		var status = _status & ~(DmaNis | DmaAis);
		if ((status & NormalMask) != 0) status |= DmaNis;
		if ((status & AbnormalMask) != 0) status |= DmaAis;
		return status;
	}

	private void Update()
	{
		var status = _status;
		var enable = _interruptEnable;
		// A cause reaches the line only when its own enable bit and the matching summary enable
		// (NIS or AIS) are both set.
		bool high = ((status & enable & NormalMask) != 0 && (enable & DmaNis) != 0)
			|| ((status & enable & AbnormalMask) != 0 && (enable & DmaAis) != 0);
		DebugLog?.Invoke($"irq {(high ? "high" : "low")} status {status:X} enable {enable:X}");
		_irq(high);
	}

	public ulong Read(ulong offset, int size)
	{
		// Sub-word reads fetch the containing word and shift: a one-byte read at 0x1015 reads word
		// 0x1014 and returns bits 8 to 15.
		var value = ReadWord((int)(offset & ~3UL));
		int shift = (int)(offset & 3) * 8;
		return size switch { 1 => (value >> shift) & 0xFF, 2 => (value >> shift) & 0xFFFF, _ => value };
	}

	private uint ReadWord(int offset)
	{
		if (offset < 0 || offset >= _reg.Length * 4)
			return 0;
		return offset switch
		{
			0x1014 => StatusRegister(),
			0x101C => _interruptEnable,
			0x1048 => _txCurrent,
			0x104C => _rxCurrent,
			0x1000 => _reg[0x400] & ~1u,
			0x1018 => _reg[0x406] & ~0x100000u,
			0x24 or 0x38 or 0xD8 => 0,
			_ => _reg[offset / 4],
		};
	}

	public void Write(ulong offset, int size, ulong value)
	{
		int word = (int)(offset & ~3UL);
		if (word < 0 || word >= _reg.Length * 4)
			return;
		int shift = (int)(offset & 3) * 8;
		ulong mask = size switch { 1 => 0xFFUL, 2 => 0xFFFFUL, _ => 0xFFFFFFFFUL };
		// Status bits are write-one-to-clear, so the merge starts from zero; otherwise a byte
		// write to 0x1015 would copy back the other bytes' pending bits and clear them too.
		uint current = word == 0x1014 ? 0 : ReadWord(word);
		WriteWord(word, (uint)((current & ~(mask << shift)) | ((value & mask) << shift)));
	}

	private void WriteWord(int offset, uint value)
	{
		switch (offset)
		{
			case 0x20:
				return;
			case 0x10:
				Mdio(value);
				return;
			case 0x1000:
				if ((value & 1) != 0)
				{
					// Setting bit 0 resets the controller instead of storing the value.
					Reset();
					return;
				}
				_reg[offset / 4] = value;
				return;
			case 0x1004:
				_reg[offset / 4] = value;
				ProcessTx();
				return;
			case 0x1008:
				_reg[offset / 4] = value;
				DrainBacklog();
				return;
			case 0x100C:
				_reg[offset / 4] = value;
				// Setting a ring base also rewinds the current descriptor pointer to it.
				_rxBase = _rxCurrent = value;
				return;
			case 0x1010:
				_reg[offset / 4] = value;
				_txBase = _txCurrent = value;
				return;
			case 0x1014:
				// Only bits 0 to 16 can be cleared; each one written acknowledges that cause.
				_status &= ~(value & 0x1FFFF);
				Update();
				return;
			case 0x1018:
				_reg[offset / 4] = value;
				// Bit 13 starts transmission and bit 1 reception; starting either at once
				// processes descriptors or frames already waiting.
				_txRunning = (value & (1 << 13)) != 0;
				_rxRunning = (value & (1 << 1)) != 0;
				if (_txRunning) ProcessTx();
				if (_rxRunning) DrainBacklog();
				return;
			case 0x101C:
				_interruptEnable = value;
				Update();
				return;
			case 0:
				_reg[offset / 4] = value;
				// Word 0 holds the transmitter and receiver enables (bits 3 and 2) that ProcessTx
				// and DrainBacklog also require, so changing it re-runs whichever DMA is already
				// started.
				if (_txRunning) ProcessTx();
				if (_rxRunning) DrainBacklog();
				return;
			default:
				_reg[offset / 4] = value;
				return;
		}
	}

	private void Reset()
	{
		// Word 8 survives reset; ring bases, current pointers and PHY registers are left as they
		// were.
		var mac = _reg[8];
		Array.Clear(_reg);
		_reg[8] = mac;
		_status = 0;
		_interruptEnable = 0;
		_txRunning = _rxRunning = false;
		_backlog.Clear();
		Update();
	}

	private void Mdio(uint value)
	{
		// With bit 0 clear the word is only stored; with bit 0 set it is a command whose PHY
		// address sits in bits 11 to 15, register in bits 6 to 10, and bit 1 selects a write.
		// Clearing bit 0 afterwards shows the command as finished to a polling program; other PHY
		// addresses read 0xFFFF.
		if ((value & 1) == 0)
		{
			_reg[4] = value;
			return;
		}

		int phy = (int)(value >> 11) & 31;
		int register = (int)(value >> 6) & 31;
		bool write = (value & (1 << 1)) != 0;
		if (!write)
			_reg[5] = phy == PhyAddress ? PhyRead(register) : 0xFFFFu;
		else if (phy == PhyAddress)
			PhyWrite(register, (ushort)_reg[5]);
		DebugLog?.Invoke($"mdio {(write ? "write" : "read")} phy {phy} reg {register} -> {_reg[5]:X4}");
		_reg[4] = value & ~1u;
	}

	private ushort PhyRead(int register)	=> _phy[register & 31];

	private void PhyWrite(int register, ushort value)
	{
		// Register 0 drops bits 15 and 9 on write; registers 1 to 3 cannot be written.
		if (register == 0)
			_phy[0] = (ushort)(value & ~0x8200);
		else if (register != 1 && register != 2 && register != 3)
			_phy[register & 31] = value;
	}

	private void ProcessTx()
	{
		// Transmission needs the DMA started, bit 3 of word 0 set and a ring base.
		if (!_txRunning || (_reg[0] & (1 << 3)) == 0 || _txBase == 0)
			return;
		// Bounds the work per call so a ring where every descriptor is DMA-owned cannot loop
		// forever.
		const int maxDescriptors = 4096;
		for (int n = 0; n < maxDescriptors; n++)
		{
			uint address = _txCurrent;
			// Stopping at a descriptor the program still owns, or one the bus cannot read, sets
			// transmit-buffer-unavailable; a pass that empties the ring ends this way.
			if (!_bus.Read(address, 4, out var des0) || (des0 & Own) == 0)
			{
				_status |= DmaTu;
				break;
			}
			_bus.Read(address + 4, 4, out var des1);
			_bus.Read(address + 8, 4, out var des2);
			int length = (int)(des1 & 0x7FF);
			// A frame may span descriptors: the first-segment flag empties the assembly buffer,
			// and each descriptor appends des1 bits 0 to 10 bytes from the buffer at des2.
			if ((des1 & TxFirstSegment) != 0)
				_frame.Clear();
			if (length > 0)
			{
				var segment = new byte[length];
				if (_bus.ReadBytes(des2, segment))
					_frame.AddRange(segment);
			}
			// Frames shorter than an Ethernet header of 14 bytes are not sent.
			if ((des1 & TxLastSegment) != 0 && _frame.Count >= 14)
			{
				FramesSent++;
				Lan.Send(this, _frame.ToArray());
				_frame.Clear();
			}
			// Ownership goes back to the program by clearing bit 31 of des0 once the descriptor is
			// consumed.
			_bus.Write(address, 4, des0 & ~(ulong)Own);
			if ((des1 & TxInterruptOnCompletion) != 0 && (des1 & TxLastSegment) != 0)
				_status |= DmaTi;
			_txCurrent = Advance(address, des1, TxEndRing, TxChained, _txBase);
		}
		Update();
	}

	private uint Advance(uint address, ulong des1, uint endRing, uint chained, uint baseAddress)
	{
		// End-of-ring wins over chaining; chained descriptors take the next address from des3 at
		// +12, otherwise descriptors sit 16 bytes apart.
		if ((des1 & endRing) != 0)
			return baseAddress;
		if ((des1 & chained) != 0)
		{
			_bus.Read(address + 12, 4, out var next);
			return (uint)next;
		}
		return address + 16;
	}

	public void Receive(byte[] frame)
	{
		// Frames under 14 bytes and filtered frames are dropped, and accepted ones beyond 64
		// waiting are lost.
		if (frame.Length < 14 || !Accepts(frame))
			return;
		if (_backlog.Count < 64)
			_backlog.Enqueue(frame);
		DrainBacklog();
	}

	private bool Accepts(byte[] frame)
	{
		uint control = _reg[1];
		// Bit 0 or bit 31 of word 1 accepts every frame.
		if ((control & 1) != 0 || (control & 0x8000_0000) != 0)
			return true;
		// Frames with the group bit set pass unless they carry the all-ones broadcast address
		// while bit 5 of word 1 is set; other frames must match Mac exactly.
		bool broadcast = (frame[0] & 1) != 0;
		if (broadcast)
			return frame[0] != 0xFF || frame[1] != 0xFF || frame[2] != 0xFF || frame[3] != 0xFF || frame[4] != 0xFF || frame[5] != 0xFF || (control & (1 << 5)) == 0;
		var mac = Mac;
		for (int i = 0; i < 6; i++)
			if (frame[i] != mac[i])
				return false;
		return true;
	}

	private void DrainBacklog()
	{
		if (!_rxRunning || (_reg[0] & (1 << 2)) == 0 || _rxBase == 0)
			return;
		while (_backlog.Count > 0)
		{
			uint address = _rxCurrent;
			if (!_bus.Read(address, 4, out var des0) || (des0 & Own) == 0)
			{
				_status |= DmaRu;
				break;
			}
			_bus.Read(address + 4, 4, out var des1);
			_bus.Read(address + 8, 4, out var des2);
			var frame = _backlog.Dequeue();
			int capacity = (int)(des1 & 0x7FF);
			// A capacity of 0 in des1 is treated as 2048; longer frames are cut to the buffer
			// size.
			int length = Math.Min(frame.Length, capacity > 0 ? capacity : 2048);
			_bus.WriteBytes(des2, frame.AsSpan(0, length));
			// The whole des0 is overwritten, clearing Own and reporting length + 4 from bit 16
			// with first and last flags: a 60-byte frame writes 0x00400300.
			_bus.Write(address, 4, ((ulong)(length + 4) << 16) | RxFirst | RxLast);
			FramesReceived++;
			_status |= DmaRi;
			_rxCurrent = Advance(address, des1, RxEndRing, RxChained, _rxBase);
		}
		Update();
	}
}
