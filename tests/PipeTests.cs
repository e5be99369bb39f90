/*
 * Runs SellazaPipeHelper as the client of a NamedPipeServerStream that the test serves, and tests
 * the SellazaPipeParameters packing on its own. In the message test, ConnectHelperAsync connects
 * the helper, the server writes a length-prefixed request, and the helper reads it back. The other
 * tests pass packed bytes straight to the reader, covering reads past the end, an oversized
 * declared length and an empty string.
 */
using System;
using System.IO.Pipes;
using System.Threading.Tasks;
using Xunit;

namespace FirebaseMessagingHelper.Tests
{
    public class PipeTests
    {
        // the helper connects as the client of the pipe that the parent program serves
        private static async Task<SellazaPipeHelper> ConnectHelperAsync(NamedPipeServerStream server, string sPipeName)
        {
            var helper = new SellazaPipeHelper();
            // One name serves both directions because the server pipe is InOut.
            Assert.True(helper.OpenPipes(sPipeName, sPipeName));
            // ConnectPipes runs on its own task so this thread can reach the server's blocking
            // WaitForConnection while the client connects.
            Task<bool> connect = Task.Run(() => helper.ConnectPipes(10000));
            server.WaitForConnection();
            Assert.True(await connect);
            return helper;
        }

        [Fact]
        public async Task SendMessageAndExitRequestCrossesThePipe()
        {
            // A fresh GUID in the name keeps parallel or repeated runs from meeting an existing
            // pipe.
            string sPipeName = "FirebaseMessagingHelperTest" + Guid.NewGuid().ToString("N");

            // the parent program serves the pipe
            using (var server = new NamedPipeServerStream(sPipeName, PipeDirection.InOut))
            {
                SellazaPipeHelper helper = await ConnectHelperAsync(server, sPipeName);

                var request = new SellazaPipeHelper.SellazaPipeParameters();
                request.WriteParameterInt(0);
                request.WriteParameterString("phone-token");
                request.WriteParameterString("127.0.0.1");
                request.WriteParameterString("Start Wi-Fi Sync");
                byte[] cbData = request.GetOutput();
                // The frame that the helper reads is the payload length as four bytes from
                // BitConverter, followed by the packed parameters.
                server.Write(BitConverter.GetBytes(cbData.Length), 0, 4);
                server.Write(cbData, 0, cbData.Length);

                // Reads follow the same order as the writes: one int, then three strings.
                SellazaPipeHelper.SellazaPipeParameters ilParams = helper.ReadParametersFromPipe();
                Assert.True(ilParams.ReadParameterInt(out int iMessage));
                Assert.True(ilParams.ReadParameterString(out string sToken));
                Assert.True(ilParams.ReadParameterString(out string sIPAddress));
                Assert.True(ilParams.ReadParameterString(out string sNotificationText));
                Assert.Equal(0, iMessage);
                Assert.Equal("phone-token", sToken);
                Assert.Equal("127.0.0.1", sIPAddress);
                Assert.Equal("Start Wi-Fi Sync", sNotificationText);
                Assert.True(helper.ClosePipes());
            }
        }

        [Fact]
        public async Task CancelClosesConnectedClientPipes()
        {
            string sPipeName = "FirebaseMessagingHelperTest" + Guid.NewGuid().ToString("N");
            using (var server = new NamedPipeServerStream(sPipeName, PipeDirection.InOut))
            {
                SellazaPipeHelper helper = await ConnectHelperAsync(server, sPipeName);

                // After a completed connection, Cancel must leave IsConnected false.
                helper.Cancel();
                Assert.False(helper.IsConnected);
            }
        }

        [Fact]
        public void ReadingPastTheEndGivesNothing()
        {
            var request = new SellazaPipeHelper.SellazaPipeParameters();
            request.WriteParameterInt(7);
            var ilParams = new SellazaPipeHelper.SellazaPipeParameters(request.GetOutput());

            Assert.True(ilParams.ReadParameterInt(out int iValue));
            Assert.Equal(7, iValue);
            // The lone int is already consumed, so further reads return false and reset the out
            // value to 0 or the empty string.
            Assert.False(ilParams.ReadParameterInt(out iValue));
            Assert.Equal(0, iValue);
            Assert.False(ilParams.ReadParameterString(out string sValue));
            Assert.Equal("", sValue);
        }

        [Fact]
        public void DeclaredSizeLargerThanTheDataIsRefused()
        {
            // The first four bytes declare a length of 100 but only two bytes follow, so the
            // string read must fail rather than run past the array.
            byte[] cbData = new byte[6];
            Array.Copy(BitConverter.GetBytes(100), cbData, 4);
            var ilParams = new SellazaPipeHelper.SellazaPipeParameters(cbData);

            Assert.False(ilParams.ReadParameterString(out string sValue));
            Assert.Equal("", sValue);
        }

        [Fact]
        public void EmptyStringReadsAsEmptyAndKeepsThePlace()
        {
            var request = new SellazaPipeHelper.SellazaPipeParameters();
            request.WriteParameterString("");
            request.WriteParameterString("next");
            var ilParams = new SellazaPipeHelper.SellazaPipeParameters(request.GetOutput());

            // An empty string reads as false yet still moves past its entry, so the following read
            // finds "next".
            Assert.False(ilParams.ReadParameterString(out string sEmpty));
            Assert.Equal("", sEmpty);
            Assert.True(ilParams.ReadParameterString(out string sNext));
            Assert.Equal("next", sNext);
        }
    }
}
