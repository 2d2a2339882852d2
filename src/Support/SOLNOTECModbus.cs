/*
 * A Modbus TCP client for one connection at a time and the three write functions: FC05 (one coil),
 * FC06 (one holding register) and FC16 (several holding registers). Each request carries an MBAP
 * header with its own transaction id and the unit id; the answer is read and checked, and
 * lastError tells why a call failed.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace SOLNOTEC.Support {
	public class SOLNOTECModbus : IDisposable {
		private const int timeout = 3000;
		private TcpClient _client;
		private NetworkStream _stream;
		private ushort _transaction;
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public string lastError;

		/// <summary>
		/// False, with lastError, when the device refuses or does not answer within the timeout.
		/// </summary>
		public bool Connect(string host, int port) {
			onConsole?.Invoke(string.Format("SOLNOTECModbus.Connect({0}, {1})", host, port));
			Disconnect();
			lastError = null;
			try {
				_client = new TcpClient();
				if (!_client.ConnectAsync(host, port).Wait(timeout)) {
					throw new TimeoutException("no answer from " + host + ":" + port);
				}
				_client.ReceiveTimeout = timeout;
				_client.SendTimeout = timeout;
				_stream = _client.GetStream();
				return true;
			} catch (Exception e) {
				lastError = (e.InnerException ?? e).Message;
				Disconnect();
				return false;
			}
		}
		public bool WriteCoil(byte unit, int address, bool value) {
			return request(unit, new byte[] { 5, hi(address), lo(address), (byte)(value ? 0xFF : 0), 0 });
		}
		public bool WriteSingle(byte unit, int address, ushort value) {
			return request(unit, new byte[] { 6, hi(address), lo(address), hi(value), lo(value) });
		}
		public bool WriteMultiple(byte unit, int address, ushort[] values) {
			byte[] pdu = new byte[6 + values.Length * 2];
			pdu[0] = 16;
			pdu[1] = hi(address);
			pdu[2] = lo(address);
			pdu[3] = hi(values.Length);
			pdu[4] = lo(values.Length);
			pdu[5] = (byte)(values.Length * 2);
			for (int i = 0; i < values.Length; i++) {
				pdu[6 + i * 2] = hi(values[i]);
				pdu[7 + i * 2] = lo(values[i]);
			}
			return request(unit, pdu);
		}

		private static byte hi(int v) { return (byte)(v >> 8); }
		private static byte lo(int v) { return (byte)v; }

		/// <summary>
		/// Sends the PDU in an MBAP frame and checks the answer's transaction id and function code;
		/// an exception answer sets lastError to its code.
		/// </summary>
		private bool request(byte unit, byte[] pdu) {
			lastError = null;
			if (_stream == null) {
				lastError = "not connected";
				return false;
			}
			try {
				ushort id = ++_transaction;
				byte[] frame = new byte[7 + pdu.Length];
				frame[0] = hi(id);
				frame[1] = lo(id);
				frame[4] = hi(pdu.Length + 1);
				frame[5] = lo(pdu.Length + 1);
				frame[6] = unit;
				pdu.CopyTo(frame, 7);
				_stream.Write(frame, 0, frame.Length);

				byte[] header = read(7);
				byte[] answer = read((header[4] << 8 | header[5]) - 1);
				if ((header[0] << 8 | header[1]) != id) {
					lastError = "answer to another transaction";
				} else if (answer[0] == (pdu[0] | 0x80)) {
					lastError = "Modbus exception code " + answer[1];
				} else if (answer[0] != pdu[0]) {
					lastError = "answer with function code " + answer[0];
				}
			} catch (Exception e) {
				lastError = e.Message;
				onException?.Invoke("SOLNOTECModbus.request(FC" + pdu[0] + ")", e);
			}
			onConsole?.Invoke(string.Format("SOLNOTECModbus FC{0} unit {1}: {2}", pdu[0], unit, lastError ?? "done"));
			return lastError == null;
		}
		private byte[] read(int count) {
			byte[] data = new byte[count];
			for (int n = 0; n < count;) {
				int r = _stream.Read(data, n, count - n);
				if (r == 0) {
					throw new IOException("the device closed the connection");
				}
				n += r;
			}
			return data;
		}

		public void Disconnect() {
			_stream?.Dispose();
			_client?.Dispose();
			_stream = null;
			_client = null;
		}
		public void Dispose() {
			Disconnect();
		}
	}
}
