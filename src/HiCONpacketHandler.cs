/*
 * Converts fixed-layout structs to and from raw bytes and polls a socket for a device reply to a
 * given message code. GetResponse reads each waiting datagram into a 700-byte buffer and decodes
 * its header with ByteArrayToStructure. A reply with the expected signature and type
 * 0x40000000|MsgCode is decoded in full into the caller's struct. A reply of type
 * 0x60000000|MsgCode returns the device's error code instead, and any other datagram is skipped
 * while polling continues.
 */
using System;

using System.Runtime.InteropServices;
using System.Net;
using System.Net.Sockets;

using System.Windows.Forms;


namespace PelvaRa
{
    class HiCONpacketHandler
    {
        // The HiCON device always uses broadcast IP 255.255.255.255.
        public static IPAddress GetBroadcastIP( IPAddress adapterIP )
        {
            return new IPAddress(0xFFFFFFFF);
        }

        public static byte[] StructureToByteArray(object obj)
        {
            // Marshal.SizeOf gives the unmanaged layout size, which sets how many bytes are
            // returned.
            int size = Marshal.SizeOf(obj);

            byte[] arr = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);

            Marshal.StructureToPtr(obj, ptr, true);
            Marshal.Copy(ptr, arr, 0, size);
            Marshal.FreeHGlobal(ptr);
            return arr;
        }

        public static T ByteArrayToStructure<T>(byte[] bytearray)
        {
            int size = Marshal.SizeOf(typeof(T));

            IntPtr ptr = Marshal.AllocHGlobal(size);
            // Only the first size bytes are copied, so the array must hold at least
            // Marshal.SizeOf(T) bytes or Marshal.Copy throws; in GetResponse this means T must fit
            // in 700 bytes.
            Marshal.Copy(bytearray, 0, ptr, size);
            T obj = (T)Marshal.PtrToStructure(ptr, typeof(T));
            Marshal.FreeHGlobal(ptr);

            return obj;
        }

        /*
             * 
             * Return value: 
             *  0: Receive data successfully
             *  -1: Response has receive failure, a failure code can output by errorCode variable
             *      (or the receive threw: errorCode is then its socket error code, else 0)
             *  -2: Receive buffer Timeout
             *  
             *  
             * */

        public static int GetResponse < T > (Socket pSocket, ref T _struct, uint MsgCode ,  int waitMS, out uint errorCode)
        {
            byte[] res = new byte[700];

            MsgFormat.msgCmd msgHead = new MsgFormat.msgCmd();

            EndPoint ep = new IPEndPoint(0, 0);

            errorCode = 0x00000000;

            int rt_val = 0 , sleepTime = 0;

            while (true )
            {
                try {
                    // Checking Available first keeps ReceiveFrom from blocking, so the timeout
                    // below still runs when nothing arrives.
                    if (pSocket.Available > 0) {
                        // receive response data
                        pSocket.ReceiveFrom(res, SocketFlags.None, ref ep);
                    
                        // byte data to struct 
                        msgHead = ByteArrayToStructure < MsgFormat.msgCmd > (res);
                        
                        // cast data to specific struct
                        if (msgHead.MsgSign == 0xAA4321BBu &&
                        msgHead.MsgType == (0x40000000u | MsgCode))
                        {
                            _struct = ByteArrayToStructure<T>(res);
                            // On success errorCode carries the last octet of the sender's IPv4
                            // address, for example 17 for 192.168.1.17.
                            errorCode = ((IPEndPoint)ep).Address.GetAddressBytes()[3];
                            rt_val = 0x00;
                                        
                            break;
                        }
                        else if (msgHead.MsgType == (0x60000000u | MsgCode))
                        {
                            errorCode = msgHead.ErrorCode;
                            rt_val = -1;
                            break;
                        }
                                    
                    }
                }catch(Exception ex) {
                    MessageBox.Show(ex.ToString());
                    // Exceptions that are not SocketException report 0.
                    errorCode = (uint)((ex as SocketException)?.ErrorCode ?? 0);
                    rt_val = -1;
                    break;
                }
                          

                // The delay starts at 0 and grows by 1 ms per pass up to 20 ms.
                System.Threading.Thread.Sleep(sleepTime);
                    
                // The timeout counts summed sleep time, not elapsed time. With waitMS 10 the
                // sleeps are 0, 1, 2, 3 and 4, so the fifth empty poll returns -2.
                waitMS -= sleepTime;

                // Receive Timeout
                if (waitMS <= 0)
                {
                    errorCode = 10000;
                    return -2;
                }

                if( sleepTime < 20 ) {
                    sleepTime += 1;
                }

            }
                    
            return rt_val;
        }


    
    }
}
