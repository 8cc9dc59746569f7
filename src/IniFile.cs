/*
 * Reads and writes single string values in an INI file through the Win32 private-profile
 * functions, using the file path given to the constructor.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace Ud700Dali
{
    public class IniFile
    {
        public string path;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath);

        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        public void IniWriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, this.path);
        }
        public string IniReadValue(string Section, string Key)
        {
            int bufferSize = 256;
            System.Text.StringBuilder temp = new System.Text.StringBuilder(bufferSize);
            // GetPrivateProfileString truncates a value that doesn't fit and returns a length near
            // the buffer size, so the buffer doubles until the result is clearly shorter. A
            // 300-character value returns 255 at size 256, then 300 at size 512. A missing key
            // yields the "" default.
            while (GetPrivateProfileString(Section, Key, "", temp, bufferSize, this.path) >= bufferSize - 2)
            {
                bufferSize *= 2;
                temp.Capacity = bufferSize;
            }
            return temp.ToString();
        }
    }
}
