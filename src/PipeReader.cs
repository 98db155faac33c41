/*
 * Parses a binary command stream from a TCP connection into per-channel names and samples, then
 * copies each finished command into the shared Database. receiveBytes pulls bytes in batches,
 * addByte unescapes them into 4-byte tokens, and processToken drives a State machine that reads a
 * command code, its header fields and then the payload. Parsing pauses once commandComplete is
 * set, so getData can copy the arrays before the next command overwrites them. A 0xAA byte
 * followed by any other byte is a reset marker that aborts the current command.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;

namespace PipeReader {
    internal class PipeReader {

        private TcpClient myClient;
        private NetworkStream myStream;

        /// <summary>
        /// Caps the bytes consumed per receiveBytes call, so control returns to the caller at least
        /// every 1024 bytes, even mid-command.
        /// </summary>
        private static int MAX_FIFO_READ = 1024;
        private static int TOKEN_SIZE = 4;
        /// <summary>
        /// On the wire, 0xAA 0xAA stands for one literal 0xAA byte, while 0xAA followed by any
        /// other byte is a reset marker.
        /// </summary>
        private static int ESCAPE_CHARACTER = 0xAA;
        /// <summary>
        /// Holds the current token with its bytes in reverse arrival order, so the first byte
        /// received ends up at index 3.
        /// </summary>
        private byte[] myTokenBytes;
        private State state;
        private CommandType currentCommand;
        /// <summary>
        /// Set after an invalid header. Every token is then discarded until a reset marker arrives.
        /// </summary>
        private bool waitingForReset;
        private int channelIndex;
        private int channelCount;
        private int trackLength;
        /// <summary>
        /// Starts at 1, so current-value and name commands that arrive before any all-values
        /// command size the sample array at one sample per channel.
        /// </summary>
        private int updatedTrackLength = 1;
        private int sampleIndex;
        private int nameLength;
        private int nameChunkIndex;
        private bool commandComplete;
        /// <summary>
        /// Counts the bytes in myTokenBytes. Reaching TOKEN_SIZE triggers processToken, whose token
        /// read sets it back to 0.
        /// </summary>
        private int tokenIndex;
        /// <summary>
        /// Set by addByte when a reset marker is seen. The next token read consumes it and fails.
        /// </summary>
        private bool resetFlag;
        private bool escapeFlag;

        private float[,] mySamples;
        private float mySample;
        private StringBuilder[] myNames;
        private float mySampleRate;
        private float myStartIndex;

        private int indexA;
        private int indexB;
        private int rxByte;
        private int commandType;
        private int updatedChannelCount;
        private char[] charsToken;
        /// <summary>
        /// Records that the previous read hit end of stream, so a second consecutive -1 forces a
        /// reconnect.
        /// </summary>
        private bool alreadyAtStreamEnd;

        internal PipeReader(TcpClient client, NetworkStream stream)
        {
            myClient = client;
            myStream = stream;
            mySamples = null;
            channelCount = 0;
            myTokenBytes = new byte[TOKEN_SIZE];
            reset();
        }

        /// <summary>
        /// Pumps the stream once and, only when a whole command has been parsed, copies the parsed
        /// arrays into database according to currentCommand. Returns that command's channel count,
        /// or 0 when nothing completed.
        /// </summary>
        internal int getData(ref Database database)
        {
            receiveBytes();

            // Only update channel database if command is complete
            if (commandComplete)
            {
                if (channelCount > Config.settings.MaxChannels)
                {
                    Console.WriteLine("Too many channels coming in. Increase maximum.");
                    return 0;
                }

                database.channelCount = channelCount;
                for (indexA = 0; indexA < channelCount; indexA++)
                {
                    if (database.channels[indexA] == null)
                    {
                        database.channels[indexA] = new Channel();
                    }
                    switch (currentCommand)
                    {
                        case CommandType.GET_CHANNEL_NAMES:
                            // Names replace the Channel object outright, so any stored data,
                            // sample rate or current value for that channel is discarded.
                            database.channels[indexA] = new Channel();
                            database.channels[indexA].name = myNames[indexA].ToString();
                            break;
                        case CommandType.GET_CURRENT_VALUES:
                            // processToken always writes current values at sample index 0.
                            database.channels[indexA].currentValue = mySamples[indexA, 0];
                            break;
                        case CommandType.GET_ALL_VALUES:
                            // The channel's buffer is reused when its length already matches
                            // trackLength.
                            if (database.channels[indexA].data == null || database.channels[indexA].data.Length != trackLength)
                            {
                                database.channels[indexA].data = new float[trackLength];
                            }
                            database.channels[indexA].sampleRate = mySampleRate;
                            for (indexB = 0; indexB < trackLength; indexB++)
                            {
                                database.channels[indexA].data[indexB] = mySamples[indexA, indexB];
                            }
                            break;
                        case CommandType.PENDING:
                            break;
                    }
                }
                database.trackLength = trackLength;
                // Tells Sender which field of each channel to transmit.
                database.recentlyCompletedCommand = currentCommand;

                // Reset various conditions for next command sequence
                commandComplete = false;
                // Clearing commandComplete lets receiveBytes resume parsing on the next call.
                currentCommand = CommandType.PENDING;
                return channelCount;
            }
            return 0;
        }

        /// <summary>
        /// Reallocates mySamples only when the channel count or track length changes, and myNames
        /// only when the count changes, so repeated commands of the same shape reuse the buffers.
        /// Both tests compare against the old channelCount, which is why it is updated last. Large
        /// shapes can throw OutOfMemoryException; for example, 1024 channels of 100000 samples is
        /// about 410 MB, and the caller catches this.
        /// </summary>
        private void checkAndResizeArrays(int newChannelCount, int newTrackLength)
        {
            if (mySamples == null || channelCount != newChannelCount || trackLength != newTrackLength)
            {
                mySamples = new float[newChannelCount, newTrackLength];
                trackLength = newTrackLength;
            }
            if (myNames == null || channelCount != newChannelCount)
            {
                myNames = new StringBuilder[newChannelCount];
            }
            channelCount = newChannelCount;
        }

        /// <summary>
        /// Puts the parser into its initial state, waiting for a command. It is called only from
        /// the constructor.
        /// </summary>
        private void reset()
        {
            tokenIndex = 0;
            escapeFlag = false;
            resetFlag = false;
            state = State.GetCommand;
            channelIndex = 0;
            commandComplete = false;
            waitingForReset = false;
            currentCommand = CommandType.PENDING;
            charsToken = new char[TOKEN_SIZE];
            for (indexA = 0; indexA < TOKEN_SIZE; indexA++)
            {
                myTokenBytes[indexA] = 0;
            }
        }

        private void receiveBytes()
        {
            // Read from stream in batches, testing stream connectedness between each read
            // Processing is paused when a whole command sequence has been parsed into arrays
            // This is done to prevent overwriting the arrays before the command has been sent to Houdini
            // If not disconnection or end of command, processing paused when FIFO is fully read
            rxByte = -1;
            if (myStream.CanRead)
            {
                for (int readIndex = 0; readIndex < MAX_FIFO_READ; readIndex++)
                {
                    try
                    {
                        // ReadByte blocks until a byte arrives and returns -1 at end of stream.
                        rxByte = myStream.ReadByte();
                    }
                    catch (System.IO.IOException e)
                    {
                        Console.WriteLine(e.Message);
                        // tryConnect replaces myClient and myStream through ref. Reading then
                        // continues on the new stream with the parser state kept.
                        NetHelper.tryConnect(ref myClient, ref myStream);
                        continue;
                    }
                    if (rxByte == -1)
                    {
                        // A single end of stream is tolerated;
                        // another immediate -1 triggers a reconnect
                        if (alreadyAtStreamEnd)
                        {
                            NetHelper.tryConnect(ref myClient, ref myStream);
                        }
                        else
                        {
                            alreadyAtStreamEnd = true;
                        }

                        break;
                    }
                    alreadyAtStreamEnd = false;

                    addByte(rxByte);
                    // A reset marker also sets tokenIndex to TOKEN_SIZE, so processToken runs at
                    // once with the reset flag set.
                    if (tokenIndex == TOKEN_SIZE)
                    {
                        processToken();
                    }
                    if (commandComplete)
                    {
                        break;
                    }
                }
            }
            else if (myClient.Connected == false || myStream.CanRead == false)
            {
                // Reached when the stream cannot be read, so the connection is reopened before the
                // next call.
                NetHelper.tryConnect(ref myClient, ref myStream);
            }
        }

        /// <summary>
        /// Unescapes one byte into the token buffer. For example, bytes AA AA store a single 0xAA.
        /// Bytes AA 05 signal a reset: the 05 is dropped and the partly filled token is abandoned.
        /// </summary>
        private void addByte(int rxByte)
        {
            if (rxByte == ESCAPE_CHARACTER && escapeFlag == false)
            {
                escapeFlag = true;
            }
            else if (escapeFlag == true && rxByte != ESCAPE_CHARACTER)
            {
                escapeFlag = false;
                resetFlag = true;
                tokenIndex = TOKEN_SIZE;
            }
            else
            {
                escapeFlag = false;
                if (tokenIndex < TOKEN_SIZE)
                {
                    // Storing in reverse makes BitConverter read the token as big-endian on a
                    // little-endian machine. Wire bytes 00 00 00 02 become {02,00,00,00}, which
                    // ToInt32 reads as 2.
                    myTokenBytes[(TOKEN_SIZE - 1) - tokenIndex] = (byte)rxByte;
                    tokenIndex++;
                }
            }
        }

        /// <summary>
        /// Consumes one complete token according to state. A current-values command is followed by
        /// a channel count and one float per channel. A names command is followed by a channel
        /// count, then, for each channel, a chunk count and that many 4-byte chunks. An all-values
        /// command is followed by a track length, sample rate, start index, channel count and then
        /// channelCount × trackLength floats. Any failed token read returns the parser to
        /// GetCommand.
        /// </summary>
        private void processToken()
        {
            switch (state)
            {
                case State.GetCommand:
                    commandType = 0;
                    // Codes map onto CommandType: 1 is current values, 2 is all values and 3 is
                    // names. A code of 0 or any other value is reported as unknown.
                    if (getIntToken(ref commandType) >= 0)
                    {
                        currentCommand = (CommandType)commandType;
                        switch (currentCommand)
                        {
                            case CommandType.GET_CURRENT_VALUES:
                                Console.WriteLine("Command received: Get Current Values");
                                state = State.GetChannelCount;
                                break;
                            case CommandType.GET_CHANNEL_NAMES:
                                Console.WriteLine("Command Received: Get Channel Names");
                                state = State.GetChannelCount;
                                break;
                            case CommandType.GET_ALL_VALUES:
                                Console.WriteLine("Command Received: Get All Samples On All Channels");
                                state = State.GetMaxChannelLength;
                                break;
                            default:
                                Console.WriteLine("Unknown command type: " + commandType);
                                // State stays GetCommand, and every following token fails until a
                                // reset marker arrives.
                                waitingForReset = true;
                                break;
                        }
                    }
                    break;
                case State.GetChannelCount:
                    // First to be sent after command is received
                    // Test for reset
                    if (getIntToken(ref updatedChannelCount) < 0)
                    {
                        state = State.GetCommand;
                        break;
                    }
                    channelIndex = 0; /* Reset channel index whatever */
                    sampleIndex = 0; /* And sample index, which a reset mid-command leaves behind */
                    // Values outside 1..MaxChannels are rejected before any allocation.
                    if (updatedChannelCount < 1 || updatedChannelCount > Config.settings.MaxChannels)
                    {
                        Console.WriteLine("Channel count out of range: " + updatedChannelCount);
                        waitingForReset = true;
                        state = State.GetCommand;
                        break;
                    }
                    try
                    {
                        // For current values and names, this uses the track length from the last
                        // all-values header, or 1 if none has arrived yet.
                        checkAndResizeArrays(updatedChannelCount, updatedTrackLength);
                    }
                    catch (OutOfMemoryException)
                    {
                        Console.WriteLine("Cannot allocate " + updatedChannelCount + " channels of length " + updatedTrackLength);
                        waitingForReset = true;
                        state = State.GetCommand;
                        break;
                    }
                    switch (currentCommand)
                    {
                        case CommandType.GET_CURRENT_VALUES:
                            state = State.GetSample;
                            break;
                        case CommandType.GET_CHANNEL_NAMES:
                            nameLength = 0; /* Reset name length as well as channel index */
                            state = State.GetNameLength;
                            break;
                        case CommandType.GET_ALL_VALUES:
                            state = State.GetSample;
                            break;
                    }
                    break;
                case State.GetSample:
                    if (getFloatToken(ref mySample) < 0)
                    {
                        state = State.GetCommand;
                        break;
                    }
                    if (currentCommand == CommandType.GET_CURRENT_VALUES)
                    {
                        // Current values hold a single sample per channel, so every write lands in
                        // column 0.
                        sampleIndex = 0;
                    }
                    // Samples arrive interleaved. For 2 channels of length 3, the order is c0s0,
                    // c1s0, c0s1, c1s1, c0s2, c1s2, with channelIndex wrapping to 0 after each
                    // row.
                    mySamples[channelIndex, sampleIndex] = mySample;
                    channelIndex++;
                    if (channelIndex >= channelCount)
                    {
                        sampleIndex++;
                        channelIndex = 0; /* And then back */
                    }
                    // A current-values command ends after one full row, when channelIndex wraps
                    // back to 0. An all-values command ends after trackLength rows.
                    if (sampleIndex >= trackLength || (currentCommand == CommandType.GET_CURRENT_VALUES && channelIndex == 0))
                    {
                        sampleIndex = 0;
                        commandComplete = true;
                        state = State.GetCommand;
                    }
                    break;
                case State.GetNameLength:
                    if (getIntToken(ref nameLength) < 0)
                    {
                        state = State.GetCommand;
                        break;
                    }
                    // A chunk count of 0 still reads one chunk, because the end test comes after
                    // the increment.
                    myNames[channelIndex] = new StringBuilder();
                    /* Names are sent in chunks of 4 bytes */
                    nameChunkIndex = 0;
                    state = State.GetNameChunk;
                    break;
                case State.GetNameChunk:
                    if (getCharsToken(ref charsToken) < 0)
                    {
                        state = State.GetCommand;
                        break;
                    }
                    for (indexA = 0; indexA < TOKEN_SIZE; indexA++)
                    {
                        // Zero bytes pad the last chunk and are dropped. For example, "abcde"
                        // arrives as chunk count 2, with chunks abcd and e followed by three zero
                        // bytes.
                        if (charsToken[indexA] != '\0')
                        {
                            myNames[channelIndex].Append(charsToken[indexA]);
                        }
                    }
                    nameChunkIndex++;
                    if (nameChunkIndex >= nameLength)
                    {
                        channelIndex++;
                        if (channelIndex >= channelCount)
                        {
                            commandComplete = true;
                            state = State.GetCommand;
                        }
                        else
                        {
                            state = State.GetNameLength;
                        }
                    }
                    break;
                case State.GetMaxChannelLength:
                    int receivedTrackLength = 0;
                    if (getIntToken(ref receivedTrackLength) < 0)
                    {
                        state = State.GetCommand;
                        break;
                    }
                    // Only lengths of at least 1 pass. The new length takes effect later, at
                    // GetChannelCount.
                    if (receivedTrackLength < 1)
                    {
                        Console.WriteLine("Track length out of range: " + receivedTrackLength);
                        waitingForReset = true;
                        state = State.GetCommand;
                        break;
                    }
                    updatedTrackLength = receivedTrackLength;
                    state = State.GetSampleRate;
                    break;
                case State.GetSampleRate:
                    if (getFloatToken(ref mySampleRate) < 0)
                    {
                        state = State.GetCommand;
                        break;
                    }
                    state = State.GetStartIndex;
                    break;
                // The last header field of an all-values command; the channel count follows it.
                case State.GetStartIndex:
                    if (getFloatToken(ref myStartIndex) < 0)
                    {
                        state = State.GetCommand;
                        break;
                    }
                    state = State.GetChannelCount;
                    break;
                default:
                    Console.WriteLine("State not implemented: " + state);
                    state = State.GetCommand;
                    break;
            }
        }

        /// <summary>
        /// All three token readers follow one rule. They clear tokenIndex for the next token, then
        /// return -1 if a reset marker was seen or the parser is waiting for one. A reset marker
        /// also clears the waiting state, so the next command can be read. Otherwise they decode
        /// the token bytes and return 0.
        /// </summary>
        private float getFloatToken(ref float value)
        {
            tokenIndex = 0;
            if (waitingForReset == true) {
                if (resetFlag == true) {
                    resetFlag = false;
                    waitingForReset = false;
                }
                return -1;
            } else {
                if (resetFlag == true) {
                    resetFlag = false;
                    waitingForReset = false;
                    return -1;
                } else {
                    value = BitConverter.ToSingle(myTokenBytes, 0);
                    return 0;
                }
            }
        }

        private int getIntToken(ref int value)
        {
            tokenIndex = 0;
            if (waitingForReset == true) {
                if (resetFlag == true) {
                    resetFlag = false;
                    waitingForReset = false;
                }
                return -1;
            } else {
                if (resetFlag == true) {
                    resetFlag = false;
                    waitingForReset = false;
                    return -1;
                } else {
                    value = BitConverter.ToInt32(myTokenBytes, 0);
                    return 0;
                }
            }
        }

        private int getCharsToken(ref char[] value)
        {
            tokenIndex = 0;
            if (waitingForReset == true) {
                if (resetFlag == true) {
                    resetFlag = false;
                    waitingForReset = false;
                }
                return -1;
            } else {
                if (resetFlag == true) {
                    resetFlag = false;
                    waitingForReset = false;
                    return -1;
                } else {
                    // Undoes the reversal done in addByte so characters keep their wire order.
                    // Each byte maps to one char code from 0 to 255.
                    value[0] = (char)myTokenBytes[3];
                    value[1] = (char)myTokenBytes[2];
                    value[2] = (char)myTokenBytes[1];
                    value[3] = (char)myTokenBytes[0];
                    return 0;
                }
            }
        }
    }

    internal static class NetHelper
    {
        /// <summary>
        /// Closes any existing client and retries until a connection to RxHost:RxPort succeeds. It
        /// therefore blocks for as long as the host is unreachable and returns only true. Only
        /// SocketException is caught, and the new client and stream replace the caller's through
        /// ref.
        /// </summary>
        internal static bool tryConnect(ref TcpClient client, ref NetworkStream stream)
        {
            bool success = false;
            client?.Close();
            while (success == false)
            {
                try
                {
                    Console.WriteLine("Attempting to connect to Houdini on {0}:{1}", Config.settings.RxHost, Config.settings.RxPort);
                    client = new TcpClient(Config.settings.RxHost, Config.settings.RxPort);
                    stream = client.GetStream();
                    success = true;
                    Console.WriteLine("Connected to Houdini");
                }
                catch (System.Net.Sockets.SocketException e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            return success;
        }
    }
}
