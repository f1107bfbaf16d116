/*
 * xUnit tests for HiCONpacketHandler. They cover the byte layout of msgCmd, GetBroadcastIP, and
 * the three outcomes of GetResponse. For GetResponse, one loopback UDP socket plays the device and
 * sends canned datagrams to a second socket, which GetResponse then reads.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace PelvaRa
{
    public class HiCONpacketHandlerTests
    {
        static byte[] Cmd(uint sign, uint type, uint error)
        {
            var cmd = new MsgFormat.msgCmd { MsgSign = sign, MsgType = type, ErrorCode = error };
            return HiCONpacketHandler.StructureToByteArray(cmd);
        }

        static Socket Bound()
        {
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Port 0 lets the system pick a free port, so tests do not clash. LocalEndPoint then
            // reports the chosen port.
            s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return s;
        }

        static int Respond(uint code, out MsgFormat.msgCmd reply, out uint errorCode, params byte[][] datagrams)
        {
            using (Socket device = Bound(), host = Bound())
            {
                foreach (var d in datagrams)
                {
                    // All datagrams are sent before GetResponse runs, so they wait in the host
                    // socket's receive queue.
                    device.SendTo(d, host.LocalEndPoint);
                }
                reply = new MsgFormat.msgCmd();
                return HiCONpacketHandler.GetResponse(host, ref reply, code, 500, out errorCode);
            }
        }

        [Fact]
        public void BroadcastIPIsAllOnes()
        {
            Assert.Equal(IPAddress.Broadcast, HiCONpacketHandler.GetBroadcastIP(IPAddress.Loopback));
        }

        [Fact]
        public void StructureToByteArrayIsLittleEndianInFieldOrder()
        {
            byte[] bytes = Cmd(0xAA4321BB, 5, 7);
            // With Pack = 1 there is no padding. Each uint is written low byte first, so
            // 0xAA4321BB becomes BB 21 43 AA.
            Assert.Equal(new byte[] { 0xBB, 0x21, 0x43, 0xAA, 5, 0, 0, 0, 7, 0, 0, 0 }, bytes);
        }

        [Fact]
        public void ByteArrayToStructureReadsFromLongerBuffer()
        {
            byte[] buffer = new byte[20];
            // The last 8 of the 20 bytes stay zero and must be ignored.
            Cmd(0xAA4321BB, 5, 7).CopyTo(buffer, 0);
            var cmd = HiCONpacketHandler.ByteArrayToStructure<MsgFormat.msgCmd>(buffer);
            Assert.Equal(new uint[] { 0xAA4321BB, 5, 7 }, new[] { cmd.MsgSign, cmd.MsgType, cmd.ErrorCode });
        }

        [Fact]
        public void GetResponsePassesOverOthersAndTakesReply()
        {
            // The first datagram has the wrong sign and the second has type 4, not 3. Only the
            // third matches. On success errorCode is 1, while the device's 9 stays in
            // reply.ErrorCode.
            int rt = Respond(3, out var reply, out uint errorCode,
                Cmd(0x12345678, 0x40000003, 0), Cmd(0xAA4321BB, 0x40000004, 0), Cmd(0xAA4321BB, 0x40000003, 9));
            Assert.Equal(0, rt);
            Assert.Equal(1u, errorCode);
            Assert.Equal(9u, reply.ErrorCode);
        }

        [Fact]
        public void GetResponseGivesDeviceError()
        {
            // The 0x60000000 bits mark a refusal, as the stub sets them. errorCode then takes the
            // reply's ErrorCode.
            int rt = Respond(3, out _, out uint errorCode, Cmd(0xAA4321BB, 0x60000003, 7));
            Assert.Equal(-1, rt);
            Assert.Equal(7u, errorCode);
        }

        [Fact]
        public void GetResponseTimesOut()
        {
            // With nothing sent, the wait runs out.
            int rt = Respond(3, out _, out uint errorCode);
            Assert.Equal(-2, rt);
            Assert.Equal(10000u, errorCode);
        }
    }
}
