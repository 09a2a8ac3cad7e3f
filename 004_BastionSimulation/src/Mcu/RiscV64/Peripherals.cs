/*
 * Models two memory-mapped peripherals that the bus drives through Read and Write at register
 * offsets: a GPIO block and a 16550-style UART. Each keeps its own register state and reports its
 * interrupt level through a callback given at construction, re-evaluating it when state that feeds
 * it changes. The GPIO takes pin levels from its owner through SetInputs and signals
 * OutputsChanged when what it drives changes. The UART hands written bytes to OnTransmit and takes
 * incoming bytes through Receive.
 */
namespace Bastion.Simulation.Mcu.RiscV64;

using System;
using System.Collections.Generic;

/// <summary>
/// GPIO block with per-pin direction, output inversion and rise, fall, high and low
/// interrupt pending bits. Input levels are supplied by the bus owner.
/// </summary>
public sealed class Rv64Gpio : IRv64Device
{
	public const int Pins = 32;
	private uint _inputEn, _outputEn, _outputVal;
	private uint _pue, _ds;
	private uint _riseIe, _riseIp, _fallIe, _fallIp, _highIe, _highIp, _lowIe, _lowIp;
	private uint _iofEn, _iofSel, _outXor;
	private uint _inputs;
	private readonly Action<int, bool> _irq;

	/// <summary>
	/// Output XOR inverts the value register before the enable mask, so with _outputVal bit 0
	/// clear, _outXor bit 0 set and _outputEn bit 0 set, pin 0 drives high; pins that are not
	/// enabled always read 0 here.
	/// </summary>
	public uint DrivenLevels => (_outputVal ^ _outXor) & _outputEn;
	public uint OutputEnable => _outputEn;

	/// <summary>Raised when a driven line or its direction changes.</summary>
	public Action? OutputsChanged { get; set; }

	public Rv64Gpio(Action<int, bool> irq) => _irq = irq;

	public void SetInputs(uint levels)
	{
		// Output-enabled pins see their own driven level instead of the supplied one, so edges on
		// them come only from the program's own writes.
		uint effective = (levels & ~_outputEn) | (DrivenLevels & _outputEn);
		uint previous = _inputs;
		_inputs = effective;
		// Rise and fall pending bits latch and stay set after the line returns, until the program
		// clears them through their write-one-to-clear registers.
		uint rose = ~previous & effective, fell = previous & ~effective;
		_riseIp |= rose;
		_fallIp |= fell;
		Refresh();
	}

	private void Refresh()
	{
		// High and low interrupts follow the current input levels rather than a latch, so they
		// drop as soon as the level changes; the callback is invoked for all 32 pins on every
		// refresh, changed or not.
		uint pending = (_riseIp & _riseIe) | (_fallIp & _fallIe) | (_inputs & _highIe) | (~_inputs & _lowIe);
		for (int i = 0; i < Pins; i++)
			_irq(i, (pending & (1u << i)) != 0);
	}

	public ulong Read(ulong offset, int size) => offset switch
	{
		0x00 => _inputs,
		0x04 => _inputEn,
		0x08 => _outputEn,
		0x0C => _outputVal,
		0x10 => _pue,
		0x14 => _ds,
		0x18 => _riseIe,
		0x1C => _riseIp,
		0x20 => _fallIe,
		0x24 => _fallIp,
		0x28 => _highIe,
		0x2C => _highIp | (_inputs & _highIe),
		0x30 => _lowIe,
		0x34 => _lowIp | (~_inputs & _lowIe),
		0x38 => _iofEn,
		0x3C => _iofSel,
		0x40 => _outXor,
		_ => 0,
	};

	/// <summary>
	/// Driven levels and direction are captured before the switch so the end of the method can
	/// detect an output change, whichever register caused it.
	/// </summary>
	public void Write(ulong offset, int size, ulong value)
	{
		uint v = (uint)value;
		uint driven = DrivenLevels;
		uint direction = _outputEn;
		switch (offset)
		{
			case 0x04: _inputEn = v; break;
			case 0x08: _outputEn = v; break;
			case 0x0C: _outputVal = v; break;
			case 0x10: _pue = v; break;
			case 0x14: _ds = v; break;
			case 0x18: _riseIe = v; break;
			// Pending registers are write-one-to-clear: with _riseIp at 0b101, writing 0b001
			// leaves 0b100.
			case 0x1C: _riseIp &= ~v; break;
			case 0x20: _fallIe = v; break;
			case 0x24: _fallIp &= ~v; break;
			case 0x28: _highIe = v; break;
			case 0x2C: _highIp &= ~v; break;
			case 0x30: _lowIe = v; break;
			case 0x34: _lowIp &= ~v; break;
			case 0x38: _iofEn = v; break;
			case 0x3C: _iofSel = v; break;
			case 0x40: _outXor = v; break;
		}
		if (DrivenLevels != driven || _outputEn != direction)
		{
			// Output-enabled bits of the input register take the new driven levels at once, so a
			// read right after the write sees them without waiting for SetInputs.
			_inputs = (_inputs & ~_outputEn) | DrivenLevels;
			OutputsChanged?.Invoke();
		}
		Refresh();
	}
}

/// <summary>
/// 16550-compatible UART: divisor latch behind LCR bit 7, receive FIFO, transmit-holding
/// interrupt and loopback through MCR bit 4.
/// </summary>
public sealed class Rv64Uart : IRv64Device
{
	private readonly Action<bool> _irq;
	private byte _ier, _lcr, _mcr, _scr, _dlm, _fcr;
	/// <summary>
	/// Set when the holding register becomes empty; a read of the identification register that
	/// reports it clears it, as a 16550 IIR read acknowledges a transmit-empty interrupt.
	/// </summary>
	private bool _threPending;

	public Action<byte>? OnTransmit { get; set; }
	public long BytesSent { get; private set; }
	private readonly Queue<byte> _rx = new();
	private byte _dll = 1;

	public Rv64Uart(Action<bool> irq) => _irq = irq;

	public void Receive(byte b)
	{
		// Bytes arriving while 256 are already queued are dropped without notice.
		if (_rx.Count < 256)
			_rx.Enqueue(b);
		UpdateIrq();
	}

	private void UpdateIrq()
	{
		// High when received-data interrupts are enabled (IER bit 0) and the FIFO holds data, or
		// transmit-empty interrupts are enabled (IER bit 1) and one is pending.
		_irq((_ier & 1) != 0 && _rx.Count > 0
			|| (_ier & 2) != 0 && _threPending);
	}

	public ulong Read(ulong offset, int size)
	{
		bool dlab = (_lcr & 0x80) != 0;
		switch (offset)
		{
			case 0:
				if (dlab)
					return _dll;
				// Reading an empty FIFO returns 0 instead of failing.
				int data = _rx.Count > 0 ? _rx.Dequeue() : 0;
				UpdateIrq();
				return (uint)data;
			case 1:
				return dlab ? _dlm : _ier;
			case 2:
				// Received data takes priority over transmit-empty; 0xC1 means nothing pending.
				int identification = (_ier & 1) != 0 && _rx.Count > 0 ? 0xC4 : (_ier & 2) != 0 && _threPending ? 0xC2 : 0xC1;
				if (identification == 0xC2)
				{
					_threPending = false;
					UpdateIrq();
				}
				return (uint)identification;
			case 3:
				return _lcr;
			case 4:
				return _mcr;
			case 5:
				// Both transmitter-empty bits are always set because a write completes at once;
				// bit 0 flags waiting received data.
				return (ulong)(0x60 | (_rx.Count > 0 ? 1 : 0));
			case 6:
				if ((_mcr & 0x10) != 0)
					return (ulong)((_mcr & 2) << 3 | (_mcr & 1) << 5 | (_mcr & 4) << 4 | (_mcr & 8) << 4);
				return 0xB0;
			case 7:
				return _scr;
			default:
				return 0;
		}
	}

	public void Write(ulong offset, int size, ulong value)
	{
		bool dlab = (_lcr & 0x80) != 0;
		byte v = (byte)value;
		switch (offset)
		{
			case 0:
				if (dlab)
				{
					_dll = v;
					return;
				}
				// In loopback mode the byte is queued into this UART's own receive FIFO instead of
				// going out through OnTransmit.
				if ((_mcr & 0x10) != 0)
				{
					if (_rx.Count < 256)
						_rx.Enqueue(v);
				}
				else
				{
					OnTransmit?.Invoke(v);
					BytesSent++;
				}
				// Transmission completes immediately, so every data write raises a transmit-empty
				// pending.
				_threPending = true;
				UpdateIrq();
				break;
			case 1:
				if (dlab)
				{
					_dlm = v;
					return;
				}
				_ier = (byte)(v & 0x0F);
				// Enabling the transmit-empty interrupt raises it straight away, since the holding
				// register is always empty here.
				if ((_ier & 2) != 0)
					_threPending = true;
				UpdateIrq();
				break;
			case 2:
				_fcr = v;
				// FCR bit 1 empties the receive FIFO.
				if ((v & 2) != 0)
					_rx.Clear();
				UpdateIrq();
				break;
			case 3: _lcr = v; break;
			case 4: _mcr = v; break;
			case 7: _scr = v; break;
		}
	}
}
