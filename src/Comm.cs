/*
 * Talks to a device over a serial port using flag-delimited frames. An outgoing frame is built in
 * MsgBuffer by Message_Begin, then any number of Message_Write or Chunk_Write calls, then
 * Message_Send, which appends a checksum and the closing flag. These calls share MsgBuffer and its
 * running checksum, so only one frame can be built at a time. Incoming bytes pass through
 * InputBuffer via Receive, and ReceiveMessage unescapes one frame into RecMessage and verifies its
 * checksum. ReadMessage, Receive_Chunk and RecLeft then read that frame in order. OpenPort must
 * succeed first, since sending and receiving both use the stored port.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Security;


namespace Ud700Dali
{
    public class Comm
    {
        public enum OpenResult { OpenOk, Error };


        public delegate void ChangeDetectState(Comm comm, string port_name, int progress, bool connect);

        /// <summary>
        /// Chunk header type bits are 0x40 for a byte, 0x80 for a 16-bit value and 0xC0 for a
        /// 32-bit value. CHUNK_MASK splits a header into this type and the name in the low nibble.
        /// </summary>
        private const byte CHUNK_BYTE = 0x40;
        private const byte CHUNK_U16 = 0x80;
        private const byte CHUNK_U32 = 0xC0;
        private const byte CHUNK_MASK = 0xF0;

        /// <summary>
        /// 0x7F delimits frames. A data byte equal to 0x7F or 0x7E is sent as 0x7E followed by the
        /// byte XOR 0x7E, so 0x7F goes out as 7E 01 and 0x7E as 7E 00.
        /// </summary>
        private const int MSG_FLAG = 0x7F;
        private const int MSG_ESCAPE = 0x7E;
        private const int MSG_ESCAPE_MASK = 0x7E;

        // helper functions

        public static string[] getPortList()
        {
            string[] portNames = SerialPort.GetPortNames();
            Array.Sort(portNames);

            return portNames;
        }

        /// <summary>
        /// Sets 38400 baud, 8 data bits, one stop bit, no parity and no handshake, without opening
        /// the port.
        /// </summary>
        public static void SetPortParams(SerialPort port)
        {
             port.BaudRate     = 38400;
             port.DataBits     = 8;
             port.StopBits     = StopBits.One;
             port.Parity       = Parity.None;
             port.Handshake    = Handshake.None;
        }

        public void Close()
        {
            if(CommPort != null)
            {
                if (CommPort.IsOpen)
                {
                    CommPort.Close();
                }
                CommPort = null;
            }
        }

        /// <summary>
        /// Reopens the port if it is already open, and keeps it as CommPort only if opening
        /// succeeds. Any exception yields Error and leaves CommPort unchanged.
        /// </summary>
        public OpenResult OpenPort(SerialPort port)
        {
            OpenResult res = OpenResult.Error;

            try
            {
                if (port.IsOpen)
                {
                    port.Close();
                }

                port.Open();
                if(port.IsOpen)
                {
                    // One-second read and write timeouts bound how long Receive and Message_Send
                    // can block.
                    port.RtsEnable = true;
                    port.DtrEnable = true;
                    port.WriteTimeout = 1000;
                    port.ReadTimeout = 1000;
                    port.ReceivedBytesThreshold = InputBuffer.Length;
                    CommPort = port;
                    res = OpenResult.OpenOk;
                }
            }
            catch (Exception)
            {
            }
            return res;
        }




        // TX

        private byte[] MsgBuffer = new byte[1024];
        private int MsgBuffer_Size = 0;
        private int MsgBuffer_Chk = 0;

        private byte[] InputBuffer = new byte[1024];
        private int InputBuffer_Size = 0;
        private int InputBuffer_Index = 0;

        private byte[] RecMessage = new byte[1024];
        private int RecMessage_Size = 0;
        private int RecMessage_Index = 0;

        private SerialPort CommPort = null;

        private void Message_Clear()
        {
            MsgBuffer_Size = 0;
            MsgBuffer_Chk = 0;
        }

        /// <summary>
        /// Appends without escaping or checksum. When the buffer is full it doubles, for example
        /// from 1024 to 2048 bytes, so frames are not limited to the initial size.
        /// </summary>
        private void Message_WriteNoEsc( byte data)
        {
            if(MsgBuffer_Size >= MsgBuffer.Length)
            {
                byte[] NewBuffer = new byte[MsgBuffer_Size * 2];

                Array.Copy(MsgBuffer, NewBuffer, MsgBuffer.Length);
                MsgBuffer = NewBuffer;
            }

            MsgBuffer[MsgBuffer_Size++] = data;
        }

        public void Message_Write(byte data)
        {
            // Each raw byte is subtracted before escaping. After data bytes 0x01 and 0x02 the
            // checksum is -3, sent as 0xFD, and the receiver's sum 0x01+0x02+0xFD wraps to 0.
            MsgBuffer_Chk -= data;                      // compute check sum over all data except FLAG byte

            if (data == MSG_ESCAPE || data == MSG_FLAG)
            {
                Message_WriteNoEsc(MSG_ESCAPE);
                data ^= MSG_ESCAPE_MASK;
            }

            Message_WriteNoEsc(data);
        }

        public void Chunk_Write( byte chunk_name, byte data)
        {
            Message_Write((byte)(chunk_name | CHUNK_BYTE));
            Message_Write(data);
        }

        /// <summary>
        /// Multi-byte values are sent low byte first, each byte escaped on its own.
        /// </summary>
        public void Message_WriteInt16(int data)
        {
            Message_Write((byte)data);
            Message_Write((byte)(data >> 8));
        }

        public void Chunk_WriteU16(byte chunk_name, int data)
        {
            Message_Write((byte)(chunk_name | CHUNK_U16));
            Message_WriteInt16(data);
        }

        public void Message_WriteInt32(int data)
        {
            Message_Write((byte)data);
            Message_Write((byte)(data >> 8));
            Message_Write((byte)(data >> 16));
            Message_Write((byte)(data >> 24));
        }
        public void Chunk_WriteU32(byte chunk_name, int data)
        {
            Message_Write((byte)(chunk_name | CHUNK_U32));
            Message_WriteInt32(data);
        }


        /// <summary>
        /// Resets the buffer and checksum, so any unsent frame is discarded. The opening flag is
        /// outside the checksum, while the address and message byte are inside it.
        /// </summary>
        public void Message_Begin(byte msg_name, byte module, byte module_adr)
        {
            Message_Clear();

            Message_WriteNoEsc(MSG_FLAG);
            Message_Write(module_adr);
            Message_Write((byte)(msg_name | module));
        }

        /// <summary>
        /// Appends the checksum byte, escaped like data, then the closing flag. The buffer is
        /// cleared whether or not the write succeeds.
        /// </summary>
        public bool Message_Send()
        {
   
            try
            {
                Message_Write((byte)MsgBuffer_Chk);
                Message_WriteNoEsc(MSG_FLAG);
                CommPort.Write(MsgBuffer, 0, MsgBuffer_Size);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                Message_Clear();
            }
        }

        /// <summary>
        /// Serves bytes from InputBuffer and refills it only when it is empty, reading all bytes
        /// already waiting, up to the buffer size.
        /// </summary>
        public byte Receive()
        {
            if (InputBuffer_Index >= InputBuffer_Size)
            {
                // refill input buffer

                int count = Math.Min(CommPort.BytesToRead, InputBuffer.Length);

                // With nothing waiting, asking for one byte makes Read block until data arrives or
                // the read timeout expires.
                if (count == 0)
                {
                    count = 1;
                }

                count = CommPort.Read(InputBuffer, 0, count);

                if (count <= 0)
                {
                    throw new TimeoutException();
                }

                InputBuffer_Size = count;
                InputBuffer_Index = 0;
            }

            return InputBuffer[InputBuffer_Index++];
        }

        public int Receive_Int16()
        {
            int value = Receive();
            value |= Receive() << 8;
  
            return value;
        }

        public int Receive_Int32()
        {
            int value = Receive();
            value |= Receive() << 8;
            value |= Receive() << 16;
            value |= Receive() << 24;

            return value;
        }

        /// <summary>
        /// Decodes one chunk from the current frame. The header's high bits pick how many
        /// little-endian value bytes follow (1, 2 or 4), and the low nibble is returned as the
        /// name. For example, header 0x85 with bytes 10 00 gives name 5 and value 16, while unknown
        /// type bits read no value and report 0.
        /// </summary>
        public int Receive_Chunk( out int value )
        {
           byte chunk = ReadMessage();

            switch (chunk & CHUNK_MASK)
            {
                case CHUNK_BYTE:
                    value = ReadMessage();
                    break;

                case CHUNK_U16:
                    value = ReadMessage();
                    value |= ReadMessage() << 8;
                    break;

                case CHUNK_U32:
                    value = ReadMessage();
                    value |= ReadMessage() << 8;
                    value |= ReadMessage() << 16;
                    value |= ReadMessage() << 24;
                    break;

                default:
                    value = 0;
                    break;
            }

            return chunk & ~CHUNK_MASK;
        }

        /// <summary>
        /// Collects one frame, skipping leading flags that come before any data. An escape byte
        /// XORs the next byte with 0x7E, and the unescaped bytes are summed. At the closing flag
        /// the sum must be 0, and the trailing checksum byte is excluded from RecMessage_Size. A
        /// bad checksum or any exception, such as a read timeout, returns false.
        /// </summary>
        public bool ReceiveMessage()
        {
            RecMessage_Size = 0;
            RecMessage_Index = 0;

            try
            {
                byte escape = 0;
                int count = 0;
                byte chk = 0;

                for (; ; )
                {
                    byte b = Receive();
                    if (b == MSG_FLAG)
                    {
                        if(count <= 0)
                        {
                            continue;
                        }
                        if (chk != 0)
                        {
                            return false;
                        }
                        RecMessage_Size = count - 1;
                        return true;
                    }
                    if (b == MSG_ESCAPE)
                    {
                        escape = MSG_ESCAPE_MASK;
                        continue;
                    }

                    b ^= escape;

                    chk += b;

                    escape = 0;

                    RecMessage[count++] = b;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Skips frames that are too short, come from another address or carry another message
        /// byte, until one matches. A module_adr of 0 accepts any address. On success the read
        /// position sits past the address and message bytes, so the payload follows. The loop
        /// returns false as soon as a frame fails its checksum or reception times out.
        /// </summary>
        public bool ReceiveMessage(byte msg_name, byte module, byte module_adr, int minsize)
        {
            while(ReceiveMessage())
            {
                if (RecMessage_Size >= minsize)
                {
                    byte recadr = ReadMessage();
                    byte recmsg = ReadMessage();
                    
                    if (module_adr == 0 || recadr == module_adr)
                    {
                        if (recmsg == (msg_name | module))
                        {
                            return true;
                        }
                    }
                }
            };

            return false;

        }

        /// <summary>
        /// Reading past the end of the current frame throws IndexOutOfRangeException rather than
        /// returning stale bytes.
        /// </summary>
        public byte ReadMessage()
        {
            if (RecMessage_Index >= RecMessage_Size)
            {
                throw new IndexOutOfRangeException();
            }
            return RecMessage[RecMessage_Index++];
        }

        public int RecSize()
        {
            return RecMessage_Size;
        }

        public int RecLeft()
        {
            return RecMessage_Size - RecMessage_Index;
        }

    }
}
