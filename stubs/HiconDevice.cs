// A plain stand-in for the HiCON device, which cannot be had here. It answers every datagram on
// 127.0.0.1:PORT, to its sender, with the same bytes: acknowledged, or refused with error code 2
// where MsgType is one of the CODEs given. Usage: HiconDevice.exe PORT [CODE...]
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace PelvaRa
{
    class HiconDevice
    {
        static void Main(string[] args)
        {
            uint[] refused = args.Skip(1).Select(uint.Parse).ToArray();
            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, int.Parse(args[0])));

            while (true)
            {
                IPEndPoint sender = null;
                byte[] data = udp.Receive(ref sender);
                uint type = BitConverter.ToUInt32(data, 4);
                bool refuse = refused.Contains(type);

                BitConverter.GetBytes(type | (refuse ? 0x60000000u : 0x40000000u)).CopyTo(data, 4);
                if (refuse)
                {
                    BitConverter.GetBytes(2u).CopyTo(data, 8);
                }
                udp.Send(data, data.Length, sender);
            }
        }
    }
}
