// Stands in for Houdini's Pipe Out CHOP, which can't run here: it listens on 127.0.0.1,
// accepts PipeReader's connection and sends a command in the pipe stream for each line of standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace HoudiniPipeOut {
    internal static class Program {

        private const string usage = "Usage: names NAME... | current VALUE... | all SAMPLE_RATE V,V,... V,V,... | reset";

        static int Main(string[] args) {
            int port = args.Length > 0 ? Convert.ToInt32(args[0]) : 5001;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Pipe Out listening on 127.0.0.1:{0}", port);
            using (TcpClient client = listener.AcceptTcpClient()) {
                NetworkStream stream = client.GetStream();
                Console.WriteLine("PipeReader connected");
                string line;
                while ((line = Console.ReadLine()) != null) {
                    byte[] bytes = encode(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                    if (bytes == null) {
                        Console.WriteLine(usage);
                    } else {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            listener.Stop();
            return 0;
        }

        // The bytes of one command, or null for a line that can't be read
        private static byte[] encode(string[] words) {
            var bytes = new List<byte>();
            if (words.Length == 0 || (words.Length == 1) != (words[0] == "reset")) {
                return null;
            }
            try {
                switch (words[0]) {
                    case "names":
                        addInt(bytes, 3);
                        addInt(bytes, words.Length - 1);
                        foreach (string name in words.Skip(1)) {
                            byte[] chars = Encoding.ASCII.GetBytes(name);
                            int chunks = (chars.Length + 3) / 4;
                            addInt(bytes, chunks);
                            Array.Resize(ref chars, chunks * 4);
                            addData(bytes, chars);
                        }
                        return bytes.ToArray();
                    case "current":
                        addInt(bytes, 1);
                        addInt(bytes, words.Length - 1);
                        foreach (string value in words.Skip(1)) {
                            addFloat(bytes, parseFloat(value));
                        }
                        return bytes.ToArray();
                    case "all":
                        if (words.Length < 3) {
                            return null;
                        }
                        float[][] channels = words.Skip(2).Select(list => list.Split(',').Select(parseFloat).ToArray()).ToArray();
                        int trackLength = channels[0].Length;
                        if (channels.Any(channel => channel.Length != trackLength)) {
                            return null;
                        }
                        addInt(bytes, 2);
                        addInt(bytes, trackLength);
                        addFloat(bytes, parseFloat(words[1]));
                        addFloat(bytes, 0f);
                        addInt(bytes, channels.Length);
                        for (int sample = 0; sample < trackLength; sample++) {
                            foreach (float[] channel in channels) {
                                addFloat(bytes, channel[sample]);
                            }
                        }
                        return bytes.ToArray();
                    case "reset":
                        return new byte[] { 0xAA, 0x00 };
                    default:
                        return null;
                }
            } catch (FormatException) {
                return null;
            }
        }

        private static float parseFloat(string text) {
            return Single.Parse(text, CultureInfo.InvariantCulture);
        }

        private static void addFloat(List<byte> bytes, float value) {
            addInt(bytes, BitConverter.SingleToInt32Bits(value));
        }

        // A 4-byte big-endian token
        private static void addInt(List<byte> bytes, int value) {
            addData(bytes, new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }

        // Every data byte 0xAA is sent twice, since 0xAA then another byte is a reset
        private static void addData(List<byte> bytes, byte[] data) {
            foreach (byte b in data) {
                bytes.Add(b);
                if (b == 0xAA) {
                    bytes.Add(b);
                }
            }
        }
    }
}
