/*
 * Holds the configuration of one lighting channel and moves it between an INI file section and a
 * chunk-encoded Comm message. Both Load methods fall back to the same defaults as the field
 * initializers, so a missing or unparsable value leaves that field as in a fresh object.
 * Store(Comm) only appends chunks to the Comm message buffer, and the caller frames and sends it.
 * Load(Comm) expects a received message whose read position already sits on the first chunk.
 */
using System;
using System.Globalization;

namespace Ud700Dali
{
    public class ChannelData
    {
        /// <summary>
        /// Chunk names occupy the low four bits of a chunk header byte, and Comm adds the value
        /// type in the high bits, so every name here must stay below 16.
        /// </summary>
        private const byte CHUNK_SET_INDEX = 0;
        private const byte CHUNK_RANDOM_ADDRESS = 1;
        private const byte CHUNK_SHORT_ADDRESS = 2;
        private const byte CHUNK_GROUPS = 3;
        private const byte CHUNK_SCENE = 4;
        private const byte CHUNK_FADE_TIME = 5;
        private const byte CHUNK_FADE_RATE = 6;
        private const byte CHUNK_MIN_LEVEL = 7;
        private const byte CHUNK_MAX_LEVEL = 9;
        private const byte CHUNK_START_LEVEL = 10;
        private const byte CHUNK_FAILURE_LEVEL = 11;

        /// <summary>
        /// The 24-bit random address. 0xFFFFFF is also what Load falls back to, and the wire load
        /// masks received values to 24 bits.
        /// </summary>
        public uint RandomAddress = 0x00FFFFFF;    // default random address
        /// <summary>
        /// 0xFF is the default short address, restored by Load when the INI value is missing or
        /// bad.
        /// </summary>
        public byte ShortAddress = 0xFF;

        /// <summary>
        /// Holds sixteen scene levels. 0xFF in a slot is the masked value, which the constructor
        /// fills in and which SceneControl shows as MASK.
        /// </summary>
        public byte[]   Scenes = new byte[16];
        public ushort   FadeTime = 1;
        public byte    FadeRate = 1;
        public byte MinLevel = 1;
        public byte MaxLevel = 254;
        public byte StartLevel = 254;
        public byte FailureLevel = 254;
        /// <summary>
        /// Bit mask of group membership, stored in the INI file as a decimal number.
        /// </summary>
        public uint Groups = 0;

        public ChannelData()
        {
            for(int i=0; i<Scenes.Length; i++)
            {
                Scenes[i] = 0xFF;
            }
        }

        /// <summary>
        /// Writes the addresses as fixed-width hex (for example 0x1234 becomes "001234") and every
        /// other value in decimal. Load parses each key with the matching style.
        /// </summary>
        public void Store(IniFile ini, string section)
        {
            ini.IniWriteValue(section, "RandomAddress", RandomAddress.ToString("X6"));
            ini.IniWriteValue(section, "ShortAddress", ShortAddress.ToString("X2"));
            ini.IniWriteValue(section, "FadeTime", FadeTime.ToString());
            ini.IniWriteValue(section, "Groups", Groups.ToString());

            for (int i=0; i<Scenes.Length; i++)
            {
                ini.IniWriteValue(section, "Scene"+i, Scenes[i].ToString());
            }

            ini.IniWriteValue(section, "FadeRate", FadeRate.ToString());
            ini.IniWriteValue(section, "MinLevel", MinLevel.ToString());
            ini.IniWriteValue(section, "MaxLevel", MaxLevel.ToString());
            ini.IniWriteValue(section, "StartLevel", StartLevel.ToString());
            ini.IniWriteValue(section, "FailureLevel", FailureLevel.ToString());
        }
        public void Load(IniFile ini, string section)
        {
            uint u32value;

            // A hex parse with the invariant culture matches the X6 format used by Store. A
            // missing key or bad text resets the field to the default rather than keeping its
            // current value.
            if(uint.TryParse(ini.IniReadValue(section, "RandomAddress"), System.Globalization.NumberStyles.HexNumber, NumberFormatInfo.InvariantInfo, out u32value))
            {
                RandomAddress = u32value;
            }
            else
            {
                RandomAddress = 0x00FFFFFF;
            }

            byte u8value;
            if(byte.TryParse(ini.IniReadValue(section, "ShortAddress"), System.Globalization.NumberStyles.HexNumber, NumberFormatInfo.InvariantInfo, out u8value))
            {
                ShortAddress = u8value;
            }
            else
            {
                ShortAddress = 0xFF;
            }

            if(uint.TryParse(ini.IniReadValue(section, "Groups"), out u32value))
            {
                Groups = u32value;
            }
            else
            {
                Groups = 0;
            }

            // Keys are Scene0 through Scene15, and each missing one becomes 0xFF on its own.
            for (int i = 0; i < Scenes.Length; i++)
            {
                if(byte.TryParse(ini.IniReadValue(section, "Scene"+i), out u8value))
                {
                    Scenes[i] = u8value;
                }
                else
                {
                    Scenes[i] = 0xFF;
                }
            }

            ushort u16value;
            if(ushort.TryParse(ini.IniReadValue(section, "FadeTime"), out u16value))
            {
                FadeTime = u16value;
            }
            else
            {
                FadeTime = 1;
            }

            if(byte.TryParse(ini.IniReadValue(section, "FadeRate"), out u8value))
            {
                FadeRate = u8value;
            }
            else
            {
                FadeRate = 1;
            }


            if(byte.TryParse(ini.IniReadValue(section, "MinLevel"), out u8value))
            {
                MinLevel = u8value;
            }
            else
            {
                MinLevel = 1;
            }

            if (byte.TryParse(ini.IniReadValue(section, "MaxLevel"), out u8value))
            {
                MaxLevel = u8value;
            }
            else
            {
                MaxLevel = 254;
            }

            if (byte.TryParse(ini.IniReadValue(section, "StartLevel"), out u8value))
            {
                StartLevel = u8value;
            }
            else
            {
                StartLevel = 254;
            }

            if (byte.TryParse(ini.IniReadValue(section, "FailureLevel"), out u8value))
            {
                FailureLevel = u8value;
            }
            else
            {
                FailureLevel = 254;
            }
        }
        /// <summary>
        /// Sends the two addresses as U32 chunks, the fade time as U16, and the rest as byte
        /// chunks. The set-index chunk of 0 comes just before the scenes, so the receiving side
        /// places the 16 scene chunks in slots 0 to 15.
        /// </summary>
        public void Store(Comm comm)
        {
            comm.Chunk_WriteU32(CHUNK_RANDOM_ADDRESS, (int)RandomAddress);
            comm.Chunk_Write(CHUNK_SHORT_ADDRESS, ShortAddress);
            comm.Chunk_WriteU32(CHUNK_GROUPS, (int)Groups);
            comm.Chunk_Write(CHUNK_SET_INDEX, 0);
            for(int i=0; i<Scenes.Length; i++)
            {
                comm.Chunk_Write(CHUNK_SCENE, Scenes[i]);
            }
            comm.Chunk_WriteU16(CHUNK_FADE_TIME, FadeTime);
            comm.Chunk_Write(CHUNK_FADE_RATE, FadeRate);
            comm.Chunk_Write(CHUNK_MIN_LEVEL, MinLevel);
            comm.Chunk_Write(CHUNK_MAX_LEVEL, MaxLevel);
            comm.Chunk_Write(CHUNK_START_LEVEL, StartLevel);
            comm.Chunk_Write(CHUNK_FAILURE_LEVEL, FailureLevel);
        }
        /// <summary>
        /// Reads chunks until the current message is used up, dispatching on the chunk name.
        /// Unknown names are skipped, because Receive_Chunk has already consumed their value.
        /// </summary>
        public void Load(Comm comm)
        {
            int scene_index=0;
            int chunk_value;

            // Any exception ends the loop quietly, such as ReadMessage running past the message
            // end or a scene index past 15. Fields read before it keep their new values, and the
            // rest keep their old ones.
            try
            {
                while(comm.RecLeft() > 0)
                {
                    int chunk_name = comm.Receive_Chunk(out chunk_value);
                    switch(chunk_name)
                    {
                        case CHUNK_SET_INDEX:
                            // Scene chunks that follow are written from this index upward. For
                            // example, set index 4 followed by three scene chunks fills Scenes[4],
                            // [5] and [6].
                            scene_index = chunk_value;
                            break;

                        case CHUNK_RANDOM_ADDRESS:
                            // Keeps only the low 24 bits, so a received 0x12345678 becomes
                            // 0x345678.
                            RandomAddress = (uint)((0x00FFFFFF) & chunk_value);
                            break;

                        case CHUNK_SHORT_ADDRESS:
                            ShortAddress = (byte)chunk_value;
                            break;

                        case CHUNK_GROUPS:
                            Groups = (uint)chunk_value;
                            break;


                        case CHUNK_SCENE:
                            Scenes[scene_index++] = (byte)chunk_value;
                            break;

                        case CHUNK_FADE_TIME:
                            FadeTime = (ushort)chunk_value;
                            break;

                        case CHUNK_FADE_RATE:
                            FadeRate = (byte)chunk_value;
                            break;

                        case CHUNK_MIN_LEVEL:
                            MinLevel = (byte)chunk_value;
                            break;

                        case CHUNK_MAX_LEVEL:
                            MaxLevel = (byte)chunk_value;
                            break;

                        case CHUNK_FAILURE_LEVEL:
                            FailureLevel = (byte)chunk_value;
                            break;

                        case CHUNK_START_LEVEL:
                            StartLevel = (byte)chunk_value;
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

    }
}
