/*
 * Runs the program end to end: a Houdini writes pipe commands, PipeReader.getData reads one
 * command into the Database and returns its channel count, and Sender sends the Database as OSC
 * messages that OscReceiver reads back. Each receiver is opened before Sender runs, since a UDP
 * datagram sent to an unbound port is lost.
 */
using System;
using System.Collections.Specialized;
using Xunit;

namespace PipeReader.Tests {
    public class JobTests {

        [Fact]
        public void AllSamplesAreSentAsOneBlobPerChannel() {
            using var houdini = new Houdini();
            using var osc = new OscReceiver(Config.settings.TxPort);
            // Track length 3, sample rate 24, start index 0, 2 channels, samples interleaved
            houdini.send(2, 3, 24f, 0f, 2, 0f, 10f, 1f, 11f, 2f, 12f);
            Assert.Equal(2, houdini.getData());
            new Sender().send(houdini.database);

            for (int channel = 0; channel < 2; channel++) {
                var (address, tags, arguments) = osc.receive();
                Assert.Equal("/houdini-out/" + channel, address);
                Assert.Equal(",b", tags);
                // The blob's length prefix is big-endian: 3 samples of 4 bytes make 12, and the
                // samples start at byte 4.
                Assert.Equal(12, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(arguments));
                for (int sample = 0; sample < 3; sample++) {
                    // The samples are read in this machine's byte order. The interleaved tokens
                    // give channel 0 the values 0, 1, 2 and channel 1 the values 10, 11, 12, which
                    // is channel * 10 + sample.
                    Assert.Equal(channel * 10 + sample, BitConverter.ToSingle(arguments, 4 + sample * 4));
                }
            }
            Assert.Equal(24f, houdini.database.channels[1].sampleRate);

            // One channel at a longer track, then two: channel 1's samples grow to it too
            houdini.send(2, 4, 24f, 0f, 1, 0f, 1f, 2f, 3f);
            Assert.Equal(1, houdini.getData());
            houdini.send(2, 4, 24f, 0f, 2, 0f, 10f, 1f, 11f, 2f, 12f, 3f, 13f);
            Assert.Equal(2, houdini.getData());
            // Track length 4 with interleaved pairs gives channel 1 the second value of each pair:
            // 10, 11, 12, 13.
            Assert.Equal(new[] { 10f, 11f, 12f, 13f }, houdini.database.channels[1].data);
        }

        [Fact]
        public void CurrentValuesGoToTxPortAndDebugPort() {
            using var houdini = new Houdini();
            using var osc = new OscReceiver(Config.settings.TxPort);
            using var debug = new OscReceiver(Config.settings.DebugPort);
            houdini.send(1, 2, 1.5f, 2.5f);
            Assert.Equal(2, houdini.getData());
            new Sender().send(houdini.database);

            // Each receiver has its own socket, so all TxPort messages can be read before the
            // DebugPort ones.
            foreach (OscReceiver receiver in new[] { osc, debug }) {
                for (int channel = 0; channel < 2; channel++) {
                    var (address, tags, arguments) = receiver.receive();
                    Assert.Equal("/houdini-out/" + channel, address);
                    Assert.Equal(",f", tags);
                    // Channel 0 expects 1.5 and channel 1 expects 2.5, both as big-endian floats.
                    Assert.Equal(channel + 1.5f, OscReceiver.bigEndianFloat(arguments, 0));
                }
            }
        }

        [Fact]
        public void ChannelNamesBecomeTheOscAddresses() {
            using var houdini = new Houdini();
            using var osc = new OscReceiver(Config.settings.TxPort);
            // "tx" in one chunk, "rotate" in two, zero-padded
            houdini.send(3, 2, 1, 0x74780000, 2, 0x726F7461, 0x74650000);
            Assert.Equal(2, houdini.getData());
            // The names stay in the Database through the current-values command that follows, as
            // the addresses below show.
            houdini.send(1, 2, 1.5f, 2.5f);
            Assert.Equal(2, houdini.getData());
            new Sender().send(houdini.database);

            Assert.Equal("/houdini-out/tx", osc.receive().address);
            Assert.Equal("/houdini-out/rotate", osc.receive().address);
        }

        [Fact]
        public void ReconnectsWhenHoudiniClosesTheConnection() {
            using var houdini = new Houdini();
            // Closing Houdini's side makes PipeReader's next read meet end of stream.
            houdini.stream.Dispose();
            // The first end of stream is tolerated, the second reconnects
            Assert.Equal(0, houdini.getData());
            Assert.Equal(0, houdini.getData());
            // The reconnect made by the second getData waits in the listener's backlog until it is
            // accepted here.
            houdini.stream = houdini.listener.AcceptTcpClient().GetStream();
            houdini.send(1, 1, 4.5f);
            Assert.Equal(1, houdini.getData());
            Assert.Equal(4.5f, houdini.database.channels[0].currentValue);
        }

        [Fact]
        public void MappingOverridesSetTheOscAddress() {
            // Config is static and shared by every test, so the overrides are restored in finally.
            // Config.initialise is rerun after each change so that Sender reads the new overrides.
            StringCollection overrides = Config.settings.MappingOverrides;
            try {
                using var houdini = new Houdini();
                using var osc = new OscReceiver(Config.settings.TxPort);
                houdini.send(1, 2, 1.5f, 2.5f);
                houdini.getData();

                Config.settings["MappingOverrides"] = new StringCollection { "1=position" };
                Config.initialise();
                new Sender().send(houdini.database);
                Assert.Equal("/houdini-out/0", osc.receive().address);
                Assert.Equal("/houdini-out/position", osc.receive().address);

                // A name instead of an index maps no channel
                Config.settings["MappingOverrides"] = new StringCollection { "x=position" };
                Config.initialise();
                new Sender().send(houdini.database);
                // Houdini redirected the console into its output writer, so the printed message
                // can be checked here.
                Assert.Contains("Expected integer channel index, not name", houdini.output.ToString());
                Assert.Equal("/houdini-out/0", osc.receive().address);
                Assert.Equal("/houdini-out/1", osc.receive().address);
            } finally {
                Config.settings["MappingOverrides"] = overrides;
                Config.initialise();
            }
        }
    }
}
