/*
 * STAND-IN for a Modbus TCP device: a server on 127.0.0.1 that executes FC05 (write one coil), FC06
 * (write one register) and FC16 (write several registers) on its own tables of 1000 coils and 1000
 * holding registers, prints each write it executed, and answers any other function, or an address
 * outside its tables, with an exception response.
 * Run: dotnet run --project stubs/ModbusDevice -- PORT
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

public class ModbusDevice : IDisposable {
	public readonly bool[] Coils = new bool[1000];
	public readonly ushort[] Registers = new ushort[1000];
	private readonly TcpListener _listener;

	public static void Main(string[] args) {
		using (ModbusDevice device = new ModbusDevice(int.Parse(args[0]))) {
			Console.WriteLine("Modbus TCP device stand-in on 127.0.0.1:{0}", device.Port);
			Thread.Sleep(Timeout.Infinite);
		}
	}

	/// <summary>
	/// Port 0 takes a free port; Port tells which.
	/// </summary>
	public ModbusDevice(int port) {
		_listener = new TcpListener(IPAddress.Loopback, port);
		_listener.Start();
		Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
		Task.Run(accept);
	}
	public int Port { get; }

	private async Task accept() {
		while (true) {
			TcpClient client;
			try {
				client = await _listener.AcceptTcpClientAsync();
			} catch (Exception) {
				return;
			}
			_ = Task.Run(() => serve(client));
		}
	}
	private void serve(TcpClient client) {
		try {
			using (client) {
				NetworkStream stream = client.GetStream();
				byte[] header = new byte[7];
				while (read(stream, header)) {
					byte[] pdu = new byte[Math.Max(0, (header[4] << 8 | header[5]) - 1)];
					if (pdu.Length == 0 || !read(stream, pdu)) {
						return;
					}
					byte[] answer = execute(pdu);
					byte[] frame = new byte[7 + answer.Length];
					Array.Copy(header, frame, 7);
					frame[4] = (byte)((answer.Length + 1) >> 8);
					frame[5] = (byte)(answer.Length + 1);
					answer.CopyTo(frame, 7);
					stream.Write(frame, 0, frame.Length);
				}
			}
		} catch (IOException) {
		}
	}
	private static bool read(NetworkStream stream, byte[] data) {
		for (int n = 0; n < data.Length;) {
			int r = stream.Read(data, n, data.Length - n);
			if (r == 0) {
				return false;
			}
			n += r;
		}
		return true;
	}

	/// <summary>
	/// Executes one request PDU and returns the answer PDU.
	/// </summary>
	private byte[] execute(byte[] pdu) {
		int fc = pdu[0];
		int address = pdu.Length >= 3 ? pdu[1] << 8 | pdu[2] : 0;
		int value = pdu.Length >= 5 ? pdu[3] << 8 | pdu[4] : 0;
		lock (this) {
			if ((fc == 5 || fc == 6) && pdu.Length != 5 || fc == 5 && value != 0xFF00 && value != 0) {
				return error(fc, 3);
			}
			if (fc == 5) {
				if (address >= Coils.Length) {
					return error(fc, 2);
				}
				Coils[address] = value == 0xFF00;
				Console.WriteLine("coil {0} = {1}", address, Coils[address] ? "on" : "off");
				return pdu;
			}
			if (fc == 6) {
				if (address >= Registers.Length) {
					return error(fc, 2);
				}
				Registers[address] = (ushort)value;
				Console.WriteLine("register {0} = {1}", address, value);
				return pdu;
			}
			if (fc == 16) {
				if (value < 1 || value > 123 || pdu.Length != 6 + value * 2 || pdu[5] != value * 2) {
					return error(fc, 3);
				}
				if (address + value > Registers.Length) {
					return error(fc, 2);
				}
				for (int i = 0; i < value; i++) {
					Registers[address + i] = (ushort)(pdu[6 + i * 2] << 8 | pdu[7 + i * 2]);
				}
				Console.WriteLine("registers {0}-{1} = {2}", address, address + value - 1, string.Join(",", Registers.Skip(address).Take(value)));
				return new byte[] { pdu[0], pdu[1], pdu[2], pdu[3], pdu[4] };
			}
			return error(fc, 1);
		}
	}
	private static byte[] error(int fc, int code) {
		return new byte[] { (byte)(fc | 0x80), (byte)code };
	}

	public void Dispose() {
		_listener.Stop();
	}
}
