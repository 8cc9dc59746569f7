/*
 * Edits a 256-byte image of a DALI module's memory page 0 together with two channel settings. The
 * image comes from an INI file, from the module through CommDali, or stays zeroed. DecodeRom shows
 * the GTIN, serial number and versions as hex dumps, and DecodeValues fills the editable boxes.
 * Edits in those boxes are parsed back into the image, and only the hex dumps are refreshed.
 * Saving writes the image and both channels to an INI file, Store sends them to the module on the
 * port chosen in OpenMbox, and every module reply passes through response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using System.Globalization;


namespace Ud700Dali
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Byte offsets in RomPage0: the GTIN is at 3–8 (six bytes), the firmware version at 9–10,
        /// the serial number at 11–18 (eight bytes) and the hardware version at 19–20.
        /// </summary>
        const int GTIN_ROM_POS      = 3;
        const int FW_VER_ROM_POS    = 9;
        const int SERIAL_NUMBER_ROM_POS = 11;
        const int HW_VER_ROM_POS    = 19;

        private bool DataChanged = false;

        private void SetArray(byte[] arr, byte value)
        { 
            for (int i = 0; i < arr.Length; i++) 
                arr[i] = value;
        }

        /// <summary>
        /// Memory image shared by every decode, edit, file and module operation; it always holds
        /// 256 bytes.
        /// </summary>
        byte[] RomPage0 = new byte[256];

        /// <summary>
        /// Okno s editaci dat v pameti DALI modulu
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            String fname = Config.IniFile;
            App.LocalizedResources(this.Resources);
            SetArray(RomPage0, 0);
            // A remembered INI name shorter than two characters counts as none, which leaves the
            // zeroed image.
            if (fname != null && fname.Length > 1)
                ReadInit(fname);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            DecodeRom();
            DecodeValues();
        }

        private void RomPage0_Reset()
        {
            for (int i = 0; i < RomPage0.Length; i++)
            {
                RomPage0[i] = 0;
            }
            RomPage0_RomValues();
        }

        /// <summary>
        /// Overwrites the bytes that stay fixed whatever the file or the edits hold. Everything
        /// from 26 up is set to 0xFF, and then single bytes are set; byte 32 is set after the fill,
        /// so it ends as 0x00. Bytes 3–20 and 24–25 keep their values.
        /// </summary>
        private void RomPage0_RomValues()
        {
            for (int i = 26; i < RomPage0.Length; i++)
            {
                RomPage0[i] = 0xff;
            }
            RomPage0[0] = 0x20;
            RomPage0[1] = 0xff;
            RomPage0[2] = 0x00;
            RomPage0[21] = 8;
            RomPage0[22] = 8;
            RomPage0[23] = 0;
            RomPage0[32] = 0x00;
        }

        /// <summary>
        /// Dekodování obsahu ROM pro DALI modul
        /// </summary>
        private void DecodeRom()
        {
            int i;
            string hex_str = "";

            for (i = GTIN_ROM_POS; i < GTIN_ROM_POS + 6; i++)
            {
                hex_str += string.Format("{0:X2} ", RomPage0[i]);
            }
            // The null checks let this run when a control has not been created yet.
            if( gtinHex != null)
                gtinHex.Text = hex_str;

            hex_str = "";
            // Covers the eight serial bytes, from 11 up to just before the hardware version.
            for (i = SERIAL_NUMBER_ROM_POS; i < HW_VER_ROM_POS; i++)
            {
                hex_str += string.Format("{0:X2} ", RomPage0[i]);
            }
            if(serialHex != null)
            serialHex.Text = hex_str;

            if(fwVersionHex!=null)
                fwVersionHex.Text = string.Format("{0:X2} {1:X2}", RomPage0[FW_VER_ROM_POS],RomPage0[FW_VER_ROM_POS+1]);

            if(hwVersionHex!=null)
                hwVersionHex.Text = string.Format("{0:X2} {1:X2}", RomPage0[HW_VER_ROM_POS], RomPage0[HW_VER_ROM_POS + 1]);
        }

        /// <summary>
        /// Dekodovani Gtin, sériomvého čísla a verzí hardware a software
        /// </summary>
        private void DecodeValues()
        {
            int i;

            string str = "";
            for (i = GTIN_ROM_POS; i < GTIN_ROM_POS + 6; i++)
            {
                // Leading zero bytes are skipped but later zeros are kept, so 00 00 12 34 AB 0C
                // shows as 1234AB0C.
                if (str.Length > 0 || RomPage0[i] > 0)
                    str += string.Format("{0:X2}", RomPage0[i]);
            }
            if (gtinText != null)
                gtinText.Text = str;

            str = "";
            // Scans back from byte 18 to the last nonzero byte and prints bytes 11 up to it, which
            // trims trailing zeros: 12 34 00 56 00 00 00 00 becomes 12340056. If all bytes are
            // zero, i ends at 10 and the text is empty.
            for (i = HW_VER_ROM_POS-1; i >= SERIAL_NUMBER_ROM_POS; i--)
            {
                if (RomPage0[i] > 0)
                    break;
            }
            while (i >= SERIAL_NUMBER_ROM_POS)
            {
                str = string.Format("{0:X2}", RomPage0[i--]) + str;
            }
            if(serialText!=null)
                serialText.Text = str;

            // Versions are shown in decimal, unlike the hex dumps.
            fwMajor.Text = string.Format("{0}",RomPage0[FW_VER_ROM_POS]);
            fwMinor.Text = string.Format("{0}", RomPage0[FW_VER_ROM_POS+1]);
            hwMajor.Text = string.Format("{0}", RomPage0[HW_VER_ROM_POS]);
            hwMinor.Text = string.Format("{0}", RomPage0[HW_VER_ROM_POS + 1]);
        }

        private void ChangeDetectState(Comm comm, string port_name, int progress, bool connect)
        {

        }

        private void DaliChannel_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void Serial_Changed(object sender, TextChangedEventArgs e)
        {
            int i;
            string src = serialText.Text;
            int destPos = SERIAL_NUMBER_ROM_POS;

            DataChanged = true;
            // Reads the text two hex digits per byte from the left, starting at byte 11. An odd
            // last digit is padded on the right, so "123" gives 12 30, and the rest of bytes 11–18
            // are zeroed.
            for (i = 0; i < src.Length; i += 2)
            {
                int len = Math.Min(2,src.Length-i);
                if (len > 0)
                {
                    string hex = src.Substring(i, len);
                    if (len < 2) hex += "0";
                    RomPage0[destPos++] = byte.Parse(hex, System.Globalization.NumberStyles.HexNumber);
                }
            }
            while (destPos < HW_VER_ROM_POS)
            {
                RomPage0[destPos] = 0;
                destPos++;
            }
            // Only the hex dumps are refreshed; DecodeValues would rewrite the box being typed in,
            // for example turning "123" into "1230".
            DecodeRom();
        }

        private void Gtin_Changed(object sender, TextChangedEventArgs e)
        {
            int i;
            string src = gtinText.Text;
            int destPos = GTIN_ROM_POS + 5;

            DataChanged = true;
            // Reads the GTIN two hex digits at a time from its right end into byte 8 and downward,
            // so the text is right-aligned. "1234ABC" puts BC in byte 8, 4A in 7, 23 in 6 and 01
            // in 5, then zeroes bytes 4 and 3.
            for (i = src.Length; i > 0; i-=2)
            {
                string hex;
                if (i > 1)
                    hex = src.Substring(i - 2, 2);
                else
                    hex = src.Substring(0, 1);
                RomPage0[destPos--] = byte.Parse(hex, System.Globalization.NumberStyles.HexNumber);
            }
            while (destPos >= GTIN_ROM_POS)
            {
                RomPage0[destPos] = 0;
                destPos--;
            }
            DecodeRom();
        }

        /// <summary>
        /// Parses a decimal version into one byte. Empty text means 0, and a value above 255 is
        /// clamped: the box is rewritten to "255" with the caret after its second digit.
        /// </summary>
        private void Version_Changed(TextBox tbox, int pos)
        {
            uint val = 0;

            DataChanged = true;
            if (tbox != null)
            {
                string str = tbox.Text;
                if (str != null && str.Length > 0)
                    val = uint.Parse(str);
            }
            if (val > 255)
            {
                val = 255;
                tbox.Text = val.ToString();
                tbox.SelectionStart = 2;
            }
            RomPage0[pos] = (byte)val;
            DecodeRom();
        }

        private void fwMajor_Changed(object sender, TextChangedEventArgs e)
        {
            Version_Changed(fwMajor, FW_VER_ROM_POS);
        }

        private void FwMinor_Changed(object sender, TextChangedEventArgs e)
        {
            Version_Changed(fwMinor, FW_VER_ROM_POS+1);
        }

        private void hwMajor_Changed(object sender, TextChangedEventArgs e)
        {
            Version_Changed(hwMajor, HW_VER_ROM_POS);
        }

        private void hwMinor_Changed(object sender, TextChangedEventArgs e)
        {
            Version_Changed(hwMinor, HW_VER_ROM_POS + 1);
        }

       /// <summary>
       /// Nacteni inicializacni sekvence ze souboru INI
       /// </summary>
       /// <param name="fname"></param>
        private void ReadInit(String fname)
        {
            IniFile ini = new IniFile(fname);
            String bytes = ini.IniReadValue("MEMORY", "PAGE0");

            if (bytes != null && bytes.Length > 1)
            {
                // SaveFile ends the list with a space, so a full save splits into 257 tokens, and
                // the loop stops at RomPage0.Length before the empty last one.
                String[] values = bytes.Split(' ');

                // The reset makes bytes absent from a short list zero or fixed, and
                // RomPage0_RomValues runs again after the copy so the file cannot override the
                // fixed bytes.
                RomPage0_Reset();
                for (int i = 0; i < RomPage0.Length && i < values.Length; i++)
                {
                    RomPage0[i] = byte.Parse(values[i], System.Globalization.NumberStyles.HexNumber);
                }
                RomPage0_RomValues();
                DecodeRom();
                DecodeValues();
            }
            // Channels are loaded from sections Channel1 and Channel2 even when PAGE0 is absent.
            ChannelData d1 = new ChannelData();
            d1.Load(ini, "Channel1");
            daliChannel0.Data = d1;
            ChannelData d2 = new ChannelData();
            d2.Load(ini, "Channel2");
            daliChannel1.Data = d2;
        }

        /// <summary>
        /// Otevření souboru definující funkce DALI modulu
        /// </summary>
        private void OnOpenFile(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Ini files (*.ini)|*.ini|All files (*.*)|*.*";
            dlg.FileName = Config.IniFile;
            if (dlg.ShowDialog() == true)
            {
                // The chosen path is remembered in Config, where OnSaveCurrentFile and the
                // constructor read it.
                Config.IniFile = dlg.FileName;
                ReadInit(dlg.FileName);
            }
        }

        /// <summary>
        /// Uložení okna do definičního souboru
        /// </summary>
        private void SaveFile(String fname)
        {
            IniFile ini = new IniFile(fname);

            // Reapplies the fixed bytes to the in-memory image itself before writing.
            RomPage0_RomValues();
            StringBuilder sb = new StringBuilder(1024);
            for (int i = 0; i < RomPage0.Length; i++)
            {
                // Bytes are written without padding, so 0x0A becomes "A", which ReadInit's hex
                // parse accepts.
                sb.Append(String.Format("{0:X}",RomPage0[i])).Append(' ');
            }
            ini.IniWriteValue("MEMORY", "PAGE0", sb.ToString());
            daliChannel0.Data.Store(ini, "Channel1");
            daliChannel1.Data.Store(ini, "Channel2");
        }

        /// <summary>
        /// Uložení inicializačních dat pro další operace s tímtéž modulem
        /// </summary>
        private void OnSaveFile(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.FileName = Config.IniFile;
            if (dlg.ShowDialog() == true)
            {
                String fname = dlg.FileName;
                Config.IniFile = fname;
                SaveFile(fname);
            }
        }

        /// <summary>
        /// Utilitka pro návrat operace čtení nebo naprogramování definic do pořádné procedury okna
        /// </summary>
        /// <param name="data"></param>
        private void response(Dictionary<string, object> data)
        {
            // Applies a module reply. "error" shows the message and returns, so entries enumerated
            // after it are ignored while earlier ones are already applied. "mem0" copies at most
            // 256 bytes into the image and redecodes it, and "ch0"/"ch1" replace the matching
            // channel data. Other keys, wrong-typed values and a null dictionary change nothing.
            if( data != null)
            {
                foreach (KeyValuePair<string, object> kvp in data)
                {
                    string val;
                    switch (kvp.Key)
                    {
                        case "error":
                            val = kvp.Value as String;
                            MessageBox.Show(this, val, Application.Current.FindResource("Error_Mbox_Caption") as string, MessageBoxButton.OK, MessageBoxImage.Stop);
                            return;
                        case "mem0":
                            byte[] arr = kvp.Value as byte[];
                            if (arr != null)
                            {
                                int len = Math.Min(arr.Length, RomPage0.Length);
                                Array.Copy(arr, RomPage0, len);
                                DecodeRom();
                                DecodeValues();
                            }
                            break;
                        case "ch0":
                        case "ch1":
                            ChannelData cdata = kvp.Value as ChannelData;
                            if (cdata != null)
                            {
                                if (kvp.Key == "ch0")
                                    daliChannel0.Data = cdata;
                                else
                                    daliChannel1.Data = cdata;
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Čtení dat z DALI modulu
        /// </summary>
        private void OnLoad(object sender, RoutedEventArgs e)
        {
            // Each module operation creates its own CommDali on the port saved in Config.CommPort
            // and passes the reply to response.
            CommDali comm = new CommDali();
            Dictionary<string, object> data = comm.LoadData(Config.CommPort);
            response(data);
        }

        /// <summary>
        /// Uložení parametrů modulu
        /// </summary>
        private void OnStore(object sender, RoutedEventArgs e)
        {
            CommDali comm = new CommDali();
            // The image is sent as held, without the fixed bytes that SaveFile reapplies.
            Dictionary<string, object> data = comm.StoreData(Config.CommPort, RomPage0, daliChannel0.Data, daliChannel1.Data);
            response(data);
        }
        private void OnErase(object sender, RoutedEventArgs e)
        {
            CommDali comm = new CommDali();
            Dictionary<string, object> data = comm.ResetAll(Config.CommPort);
            response(data);
        }
        /// <summary>
        /// Navázání hardware připojením k odpovídajícímu portu
        /// </summary>
        private void OnHardwareConnect(object sender, RoutedEventArgs e)
        {
            // OpenMbox only tests the port: a chosen name is saved to Config.CommPort, and the
            // port the dialog left open is closed here, because module operations open their own.
            OpenMbox dlg = new OpenMbox();
            dlg.ShowDialog();
            if (dlg.PortName != null)
                Config.CommPort = dlg.PortName;
            if (dlg.GetPort() != null)
                dlg.GetPort().Close();
        }

        private void OnSaveCurrentFile(object sender, RoutedEventArgs e)
        {
            String fname = Config.IniFile;

            // Nothing is saved unless a remembered file name of at least two characters exists.
            if (fname != null && fname.Length > 1)
            {
                SaveFile(fname);
            }
        }
    }
}
