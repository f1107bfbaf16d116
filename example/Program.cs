/*
 * Sends one UDP command datagram per CODE argument to the device at IP:PORT, waits for each reply
 * with HiCONpacketHandler.GetResponse, and prints the return value, error code and reply MsgType.
 * Before sending, it prints the broadcast address that GetBroadcastIP gives for the IP.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace PelvaRa
{
    // Usage: Example.exe IP PORT CODE...
    class Program
    {
        static void Main(string[] args)
        {
            IPAddress ip = IPAddress.Parse(args[0]);
            Console.WriteLine(HiCONpacketHandler.GetBroadcastIP(ip));

            IPEndPoint device = new IPEndPoint(ip, int.Parse(args[1]));
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            // Codes start at index 2 because args[0] and args[1] are the IP and PORT.
            for (int i = 2; i < args.Length; i++)
            {
                uint code = uint.Parse(args[i]);
                MsgFormat.msgCmd cmd = new MsgFormat.msgCmd { MsgSign = 0xAA4321BB, MsgType = code };
                socket.SendTo(HiCONpacketHandler.StructureToByteArray(cmd), device);

                MsgFormat.msgCmd reply = new MsgFormat.msgCmd();
                // Against the stub started with refused code 5, sending 5 gives reply 0x60000005,
                // rt -1 and errorCode 2.
                int rt = HiCONpacketHandler.GetResponse(socket, ref reply, code, 100, out uint errorCode);
                Console.WriteLine("code {0}: {1}, errorCode {2}, reply 0x{3:X8}", code, rt, errorCode, reply.MsgType);
            }
        }
    }
}
