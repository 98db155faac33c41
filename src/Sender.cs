/*
 * Turns the database into one OSC message per channel and sends each to txHost:TxPort, and also to
 * DebugPort when DebugOutputEnabled is set. The message address comes from a configured override,
 * else the channel name, else the channel index. The payload is one float for current values, a
 * blob of all samples for all values, and nothing otherwise. A single OscMessage is reused: its
 * address is reset for each channel and its data cleared after each send.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Bespoke.Common.Osc;

namespace PipeReader {
    internal class Sender {

        private IPEndPoint destination;
        private IPEndPoint debugDestination;
        private OscMessage oscMessage;
        private byte[] blob;

        internal Sender() {
            // Static flag on OscPacket, so it sets big-endian encoding for all OSC packets in the
            // process.
            OscPacket.LittleEndianByteOrder = false;
            destination = new IPEndPoint(Config.txHost, Config.settings.TxPort);
            debugDestination = new IPEndPoint(Config.txHost, Config.settings.DebugPort);
            oscMessage = new OscMessage(destination, "/");
        }

        internal void send(Database channelDB) {
            for (int i = 0; i < channelDB.channelCount; i++) {
                // Set message address
                // If one is specified for the channel, use that
                if (Config.destOSCAddresses[i] != null) {
                    oscMessage.Address = Config.destOSCAddresses[i];
                // Otherwise use the channel name
                // (May have no name, in which case still use index)
                } else if (channelDB.channels[i].name != null) {
                    oscMessage.Address = Config.settings.OSCAddressPrefix + channelDB.channels[i].name;
                // If no name, use the index
                } else {
                    oscMessage.Address = Config.settings.OSCAddressPrefix + i;
                }

                switch (channelDB.recentlyCompletedCommand) {
                    case CommandType.GET_CURRENT_VALUES:
                        oscMessage.Append(channelDB.channels[i].currentValue);
                        break;
                    case CommandType.GET_ALL_VALUES:
                        // BitConverter gives each float 4 bytes in host byte order, so a track of
                        // 3 samples makes a 12-byte blob.
                        blob = new byte[channelDB.trackLength * 4];
                        for (int j = 0; j < channelDB.trackLength; j++) {
                            BitConverter.GetBytes(channelDB.channels[i].data[j]).CopyTo(blob, j * 4);
                        }
                        oscMessage.Append(blob);
                        break;
                    default:
                        break;
                }
                // Sends only when the message carries data. ClearData then empties it so the next
                // channel starts fresh.
                if (oscMessage.Data != null) {
                    oscMessage.Send(destination);
                    if (Config.settings.DebugOutputEnabled) {
                        oscMessage.Send(debugDestination);
                    }
                    oscMessage.ClearData();
                }
            }
        }
    }
}
