/*
 * Checks how PipeReader frames the raw pipe stream, through the Database and the console output
 * after getData.
 */
using System;
using Xunit;

namespace PipeReader.Tests {
    // The pipe stream's escape, reset and error rules in PipeReader
    public class PipeStreamTests {

        [Fact]
        public void DoubledEscapeByteIsReadAsOneDataByte() {
            using var houdini = new Houdini();
            // The float's bytes are 3F AA AA AB: each 0xAA goes out doubled
            float value = BitConverter.Int32BitsToSingle(0x3FAAAAAB);
            houdini.send(1, 1, value);
            Assert.Equal(1, houdini.getData());
            Assert.Equal(value, houdini.database.channels[0].currentValue);
        }

        [Fact]
        public void ResetDropsTheCommandInProgress() {
            using var houdini = new Houdini();
            // Track length 3 with 2 channels needs 6 samples but gets 3, so the reset falls
            // mid-command; without it, the next command's tokens would fill the missing samples.
            houdini.send(2, 3, 24f, 0f, 2, 9f, 9f, 9f);
            houdini.reset();
            houdini.send(2, 3, 24f, 0f, 2, 0f, 10f, 1f, 11f, 2f, 12f);
            Assert.Equal(2, houdini.getData());
            Assert.Equal(new[] { 0f, 1f, 2f }, houdini.database.channels[0].data);
            Assert.Equal(new[] { 10f, 11f, 12f }, houdini.database.channels[1].data);
        }

        [Theory]
        [InlineData(new object[] { 7 }, "Unknown command type: 7")]
        [InlineData(new object[] { 1, 0 }, "Channel count out of range: 0")]
        [InlineData(new object[] { 1, 1025 }, "Channel count out of range: 1025")]
        [InlineData(new object[] { 2, 0 }, "Track length out of range: 0")]
        public void BadTokenIsReportedAndTheRestIgnoredUntilReset(object[] tokens, string message) {
            using var houdini = new Houdini();
            // After a bad token the valid command carrying 9 is skipped too; only the command
            // after the reset is read.
            houdini.send(tokens);
            houdini.send(1, 1, 9f);
            houdini.reset();
            houdini.send(1, 1, 4.5f);
            Assert.Equal(1, houdini.getData());
            Assert.Equal(4.5f, houdini.database.channels[0].currentValue);
            Assert.Contains(message, houdini.output.ToString());
        }
    }
}
