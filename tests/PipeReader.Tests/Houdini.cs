using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// The tests share the static Config, the settings and fixed ports
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PipeReader.Tests {
    // Plays Houdini's Pipe Out CHOP: a listener at RxPort that the program's PipeReader connects to
    internal sealed class Houdini : IDisposable {
        internal TcpListener listener;
        internal NetworkStream stream;
        internal PipeReader reader;
        internal Database database;
        // What the program prints while this Houdini plays
        internal StringWriter output = new StringWriter();
        private TextWriter console = Console.Out;

        internal Houdini() {
            Console.SetOut(output);
            Config.initialise();
            listener = new TcpListener(IPAddress.Loopback, Config.settings.RxPort);
            listener.Start();
            TcpClient client = null;
            NetworkStream clientStream = null;
            NetHelper.tryConnect(ref client, ref clientStream);
            stream = listener.AcceptTcpClient().GetStream();
            reader = new PipeReader(client, clientStream);
            database = new Database();
        }

        // Pipe tokens: 4 bytes big-endian, each data byte 0xAA sent twice
        internal void send(params object[] tokens) {
            var bytes = new List<byte>();
            foreach (object token in tokens) {
                int bits = token is float value ? BitConverter.SingleToInt32Bits(value) : (int)token;
                for (int shift = 24; shift >= 0; shift -= 8) {
                    byte data = (byte)(bits >> shift);
                    bytes.Add(data);
                    if (data == 0xAA) {
                        bytes.Add(data);
                    }
                }
            }
            stream.Write(bytes.ToArray());
        }

        internal void reset() {
            stream.Write(new byte[] { 0xAA, 0x00 });
        }

        internal int getData() {
            Task<int> read = Task.Run(() => reader.getData(ref database));
            Assert.True(read.Wait(5000), "getData did not return");
            return read.Result;
        }

        public void Dispose() {
            stream.Dispose();
            listener.Stop();
            Console.SetOut(console);
        }
    }

    // Receives the OSC messages that Sender sends to a port on this machine
    internal sealed class OscReceiver : IDisposable {
        private UdpClient client;

        internal OscReceiver(int port) {
            client = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            client.Client.ReceiveTimeout = 5000;
        }

        // The address, the type tags and the argument bytes of the next message
        internal (string address, string tags, byte[] arguments) receive() {
            IPEndPoint from = null;
            byte[] packet = client.Receive(ref from);
            int index = 0;
            string address = readString(packet, ref index);
            string tags = readString(packet, ref index);
            return (address, tags, packet[index..]);
        }

        private static string readString(byte[] packet, ref int index) {
            int end = Array.IndexOf(packet, (byte)0, index);
            string text = Encoding.ASCII.GetString(packet, index, end - index);
            index = (end + 4) & ~3;
            return text;
        }

        internal static float bigEndianFloat(byte[] bytes, int index) {
            return BitConverter.Int32BitsToSingle(System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(index)));
        }

        public void Dispose() {
            client.Dispose();
        }
    }
}
