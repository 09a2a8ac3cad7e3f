namespace Bastion.Simulation.Mcu.RiscV64;

public sealed class Rv64ShiftedUart(Rv64Uart uart) : IRv64Device
{
	public ulong Read(ulong offset, int size)
	{
		// Registers sit four bytes apart, so register 5 is at offset 0x14.
		int register = (int)(offset >> 2);
		if (register < 8) return uart.Read((ulong)register, 1);
		// Register 31 reports a fixed status, with bit 3 set while receive data is waiting.
		return register == 31 ? (6u | ((uart.Read(5, 1) & 1) << 3)) : 0;
	}

	public void Write(ulong offset, int size, ulong value)
	{
		int register = (int)(offset >> 2);
		if (register < 8) uart.Write((ulong)register, 1, value);
	}
}

/// <summary>
/// Synopsys DesignWare APB GPIO. Reset leaves every pin an input; bare-metal code chooses
/// the direction and level. Registers sit on a 4-byte stride, as the silicon places them.
/// </summary>
public sealed class Rv64DwApbGpio(Action<bool> irq) : IRv64Device
{
	public const int Pins = 32;
	private uint _dr, _ddr, _ctl, _inten, _intmask, _inttype, _polarity, _both, _debounce, _lsSync, _edge;
	private uint _external;

	public uint DrivenLevels => _dr & _ddr;
	public uint OutputEnable => _ddr;

	public Action? OutputsChanged { get; set; }

	public void SetInputs(uint levels)
	{
		// Output pins take their driven level as the external level, so an edge is seen only when
		// direction or data changes.
		uint effective = (levels & ~_ddr) | (_dr & _ddr);
		uint previous = _external;
		_external = effective;
		uint rose = ~previous & effective, fell = previous & ~effective;
		// Both-edges pins latch on any change; the rest latch only on the edge their polarity
		// selects.
		_edge |= ((_polarity & rose) | (~_polarity & fell)) | (_both & (rose | fell));
		Refresh();
	}

	// The silicon latches an edge on a given polarity even after the line returns, which is
	// how short stimulus pulses survive between two reads of the port.
	private uint Raw() => (_inttype & _edge) | (~_inttype & ((_polarity & _external) | (~_polarity & ~_external)));

	private uint Status() => Raw() & _inten & ~_intmask;

	private void Refresh() => irq(Status() != 0);

	public ulong Read(ulong offset, int size) => offset switch
	{
		0 => _dr,
		4 => _ddr,
		8 => _ctl,
		48 => _inten,
		52 => _intmask,
		56 => _inttype,
		60 => _polarity,
		64 => Status(),
		68 => Raw(),
		72 => _debounce,
		80 => _external,
		96 => _lsSync,
		104 => _both,
		108 => 0,
		112 => 7948,
		116 => 0x3A_37FF,
		_ => 0,
	};

	public void Write(ulong offset, int size, ulong value)
	{
		uint v = (uint)value;
		uint driven = DrivenLevels;
		uint direction = _ddr;
		switch ((int)offset)
		{
			case 0: _dr = v; break;
			case 4: _ddr = v; break;
			case 8: _ctl = v; break;
			case 48: _inten = v; break;
			case 52: _intmask = v; break;
			case 56: _inttype = v; break;
			case 60: _polarity = v; break;
			case 72: _debounce = v; break;
			// Writing ones here clears the matching latched edges; level interrupts stay set while
			// the level holds.
			case 76: _edge &= ~v; break;
			case 96: _lsSync = v; break;
			case 104: _both = v; break;
		}
		if (DrivenLevels != driven || _ddr != direction)
		{
			_external = (_external & ~_ddr) | DrivenLevels;
			OutputsChanged?.Invoke();
		}
		Refresh();
	}
}

/// <summary>
/// Board header pin numbers of the SG2002 GPIO lines (port × 32 + bit) on the Duo and
/// Duo S boards, with the matching Linux sysfs GPIO numbers.
/// </summary>
public static class MilkVPins
{
	private const int A = 0, B = 1, C = 2, E = 4;
	private static int L(int port, int bit) => port * 32 + bit;

	private static int[] Build((int Pin, int Line)[] pairs)
	{
		// 160 entries cover five ports of 32 lines; lines with no header pin hold -1.
		var map = new int[160];
		Array.Fill(map, -1);
		foreach (var (pin, line) in pairs)
			map[line] = pin;
		return map;
	}

	public static readonly int[] DuoGpOfLine = Build([
		(0, L(A, 28)), (1, L(A, 29)), (2, L(E, 26)), (3, L(E, 25)),
		(4, L(E, 19)), (5, L(E, 20)), (6, L(E, 23)), (7, L(E, 22)),
		(8, L(E, 21)), (9, L(E, 18)), (10, L(C, 9)), (11, L(C, 10)),
		(12, L(A, 16)), (13, L(A, 17)), (14, L(A, 14)), (15, L(A, 15)),
		(16, L(A, 23)), (17, L(A, 24)), (18, L(A, 22)), (19, L(A, 25)),
		(20, L(A, 27)), (21, L(A, 26)), (22, L(E, 4)), (25, L(C, 24)),
		(26, L(B, 3)), (27, L(B, 6)),
	]);

	public static readonly int[] DuoSPinOfLine = Build([
		(3, L(B, 20)), (5, L(B, 21)), (7, L(B, 18)), (8, L(A, 16)),
		(10, L(A, 17)), (11, L(B, 11)), (12, L(B, 19)), (13, L(B, 12)),
		(15, L(B, 22)), (16, L(A, 20)), (18, L(A, 19)), (19, L(B, 13)),
		(21, L(B, 14)), (22, L(A, 18)), (23, L(B, 15)), (24, L(B, 16)),
		(26, L(A, 28)),
	]);

	public static Func<int, int> For(bool duoS)
	{
		var map = duoS ? DuoSPinOfLine : DuoGpOfLine;
		// Lines outside the table map to -1 instead of throwing.
		return line => line >= 0 && line < map.Length ? map[line] : -1;
	}

	public static int SysfsNumber(bool duoS, int pin)
	{
		int line = Array.IndexOf(duoS ? DuoSPinOfLine : DuoGpOfLine, pin);
		// Ports count down from 480, so line 35 (port 1, bit 3) gives 480 - 32 + 3 = 451.
		return line < 0 ? -1 : 480 - 32 * (line >> 5) + (line & 31);
	}
}
