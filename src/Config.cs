/*
 * Stores the INI file path and serial port name as persisted user settings; each setter saves at
 * once, and each getter supplies a default.
 */
using System;
using System.Reflection;

namespace Ud700Dali
{
	static class Config
	{
		public static string IniFile
		{
			get
			{
				if (Properties.Settings.Default.IniFile == null || Properties.Settings.Default.IniFile.Length == 0)
				{
					// An empty path defaults to the entry executable's path with .exe replaced by
					// .ini, and is saved.
					Properties.Settings.Default.IniFile = Assembly.GetEntryAssembly().Location.Replace(".exe", ".ini");
					Properties.Settings.Default.Save();
				}

				return (Properties.Settings.Default.IniFile);
			}
			
			set
			{
				Properties.Settings.Default.IniFile = value;
				Properties.Settings.Default.Save();
			}
		}

		public static string CommPort
		{
			get
			{
				string port = Properties.Settings.Default.CommPort;

				// Names shorter than four characters fall back to COM1, unsaved.
				if (port == null || port.Length < 4)
				{
					port = "COM1";
				}

				return (port);
			}

			set
			{
				Properties.Settings.Default.CommPort = value;
				Properties.Settings.Default.Save();
			}
		}
	}
}
