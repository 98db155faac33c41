// Stands in for the Bespoke OSC library, which the registry does not serve:
// only the members that PipeReader's Sender calls, encoding OSC 1.0 messages and sending them over UDP.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Bespoke.Common.Osc {
    public class OscPacket {
        // Byte order of the numbers in a packet; OSC 1.0 sends them big-endian (false)
        public static bool LittleEndianByteOrder = false;
    }

    public class OscMessage : OscPacket {
        private static readonly UdpClient udpClient = new UdpClient();

        public string Address { get; set; }
        // The appended arguments: null while none is appended
        public List<object> Data { get; private set; }

        // The end point that the message comes from is not part of what is sent
        public OscMessage(IPEndPoint sourceEndPoint, string address) {
            Address = address;
        }

        public void Append(object value) {
            if (Data == null) {
                Data = new List<object>();
            }
            Data.Add(value);
        }

        public void ClearData() {
            Data = null;
        }

        public void Send(IPEndPoint destination) {
            byte[] packet = encode();
            udpClient.Send(packet, packet.Length, destination);
        }

        private byte[] encode() {
            var typeTags = new StringBuilder(",");
            var arguments = new List<byte>();
            foreach (object value in Data) {
                switch (value) {
                    case float number:
                        typeTags.Append('f');
                        arguments.AddRange(ordered(BitConverter.GetBytes(number)));
                        break;
                    case byte[] blob:
                        typeTags.Append('b');
                        arguments.AddRange(ordered(BitConverter.GetBytes(blob.Length)));
                        arguments.AddRange(blob);
                        padToFour(arguments);
                        break;
                    default:
                        throw new ArgumentException("Unsupported OSC argument type: " + value.GetType());
                }
            }
            var packet = new List<byte>();
            packet.AddRange(paddedString(Address));
            packet.AddRange(paddedString(typeTags.ToString()));
            packet.AddRange(arguments);
            return packet.ToArray();
        }

        private static byte[] ordered(byte[] bytes) {
            if (BitConverter.IsLittleEndian != LittleEndianByteOrder) {
                Array.Reverse(bytes);
            }
            return bytes;
        }

        // An OSC string: ASCII, zero-terminated, zero-padded to a multiple of 4 bytes
        private static List<byte> paddedString(string text) {
            var bytes = new List<byte>(Encoding.ASCII.GetBytes(text));
            bytes.Add(0);
            padToFour(bytes);
            return bytes;
        }

        private static void padToFour(List<byte> bytes) {
            while (bytes.Count % 4 != 0) {
                bytes.Add(0);
            }
        }
    }
}
