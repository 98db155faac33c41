/*
 * Loads configuration, connects to the data source, then loops forever: each pass pumps one batch
 * of input into the shared Database and hands that database to Sender. Config.initialise must come
 * first because Sender reads its results.
 */
using System.Net.Sockets;

namespace PipeReader {
    internal static class Program {

        static Database channelDB;

        static int Main(string[] args) {

            Config.initialise();
            
            TcpClient client = null;
            NetworkStream stream = null;
            NetHelper.tryConnect(ref client, ref stream);
            channelDB = new Database();
            var recvr = new PipeReader(client, stream);
            var sender = new Sender();

            // send runs on every pass, whether or not getData finished a command. It acts on
            // whatever recentlyCompletedCommand the database last recorded.
            while (true) {
                recvr.getData(ref channelDB);
                sender.send(channelDB);
            }
        }
    }

    internal class Database {
        /// <summary>
        /// Sized to MaxChannels. Only the first channelCount entries belong to the latest command,
        /// and getData creates entries as needed.
        /// </summary>
        internal Channel[] channels;
        internal int channelCount;
        internal int trackLength;
        internal CommandType recentlyCompletedCommand;

        public Database()
        {
            channels = new Channel[Config.settings.MaxChannels];
            channelCount = 0;
        }
    }

    internal class Channel {
        internal string name;
        internal float sampleRate;
        internal float currentValue;
        internal float[] data;
    }

    /// <summary>
    /// The numeric values double as the command codes read from the stream, so their order must not
    /// change. PENDING (0) means no command.
    /// </summary>
    internal enum CommandType {
        PENDING,
        GET_CURRENT_VALUES,
        GET_ALL_VALUES,
        GET_CHANNEL_NAMES,
    };

    internal enum State {
        GetCommand,
        GetChannelCount,
        GetSample,
        GetNameLength,
        GetNameChunk,
        GetMaxChannelLength,
        GetSampleRate,
        GetStartIndex,
    };
}
