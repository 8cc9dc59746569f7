/*
 * Edits one DALI channel's settings in a WPF control made of group check boxes, scene controls,
 * fade rate and fade time combo boxes, four level sliders and two hex address text boxes. The Data
 * property converts between these controls and a ChannelData record through the typed properties.
 * The constructor collects the check boxes and scenes from their panels and builds the combo boxes
 * from "code:label" string resources, keeping each code in RateDecode or FadeDecode at its label's
 * index. Slider handlers refresh the level and percent labels and keep the minimum from exceeding
 * the maximum.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Ud700Dali
{
	/// <summary>
	/// Interaction logic for DaliChannel.xaml
	/// </summary>

	public partial class DaliChannel: UserControl
	{
		// Ancillary controls
		CheckBox[]				GroupCheck = new CheckBox[16];
		/// <summary>
		/// Filled in panel order by the constructor; scene i here is copied to and from
		/// ChannelData.Scenes[i].
		/// </summary>
		SceneControl[]			Scenes = new SceneControl[16];

		// Decode function
		uint[]					FadeDecode;
		/// <summary>
		/// Parallel to the combo box items: entry i holds the hex code parsed from resource string
		/// i, whose label is item i.
		/// </summary>
		uint[]					RateDecode;

		#region Properties -----------------------------------------------

		public uint Groups
		{
			get
			{
				uint result = 0;

				for (int i = 0; i < GroupCheck.Length; i++)
				{
					if (GroupCheck[i].IsChecked == true)
					{
						// Group i sets bit i; e.g. groups 0 and 3 checked give 0x9. An
						// indeterminate box leaves its bit clear.
						result |= (uint) 1 << i;
					}
				}

				return (result);
			}
			set
			{
				for (int i = 0; i < GroupCheck.Length; i++)
				{
					GroupCheck[i].IsChecked = ((value & ((uint) 1 << i)) != 0);
				}
			}
		}

		public byte FadeRate
		{
			get
			{
				// This selection should be the position in the binary-sorted list
				int offset = fadeRate.SelectedIndex;
				// The selected index picks the code at the same position in RateDecode, so the
				// items and the table must stay in step.
				return ((byte) RateDecode[offset]);
			}
			set
			{
				// This reflects the need to search a byte-sorted value column
				for (int i = 0; i < RateDecode.Length; i++)
				{
					if (RateDecode[i] == value)
					{
						fadeRate.SelectedIndex = i;
						return;
					}
				}

				// A code missing from the table selects the first entry.
				fadeRate.SelectedIndex = 0;
			}
		}

		public ushort FadeTime
		{
			get
			{
				// This selection should be the position in the binary-sorted list
				int offset = fadeTime.SelectedIndex;
				return ((ushort) FadeDecode[offset]);
			}
			set
			{
				// This reflects the need to search a byte-sorted value column
				value &= 0xff0f;						// Mask off unused part

				if ((value & 0x0f) != 0)				// Do not allow Extended Fade Time
				{
					value &= 0x0f;
				}

				// A zero low nibble with a zero top nibble leaves 0, so 0x0200 becomes 0 while
				// 0x1200 is kept; 0x2003 becomes 3 in the step above.
				if ((value & 0xf000) == 0)
				{
					value &= 0x0f;
				}

				switch (value)							// For compatibility with hardware
				{
					// Before lookup, 0x1900 is replaced by 0x2000 and 0x3000 by 0x2900.
					case 6400: value = 8192; break;
					case 12288: value = 10496; break;
				}

				for (int i = 0; i < FadeDecode.Length; i++)
				{
					if (FadeDecode[i] == value)
					{
						fadeTime.SelectedIndex = i;
						return;
					}
				}

				fadeTime.SelectedIndex = 0;
			}
		}

		public byte MaximumLevel
		{
			get
			{
				// The slider's double value is truncated to a byte.
				return ((byte) sliderMaximum.Value);
			}
			set
			{
				sliderMaximum.Value = value;
			}
		}


		public byte MinimumLevel
		{
			get
			{
				return ((byte) sliderMinimum.Value);
			}
			set
			{
				sliderMinimum.Value = value;
			}
		}

		public byte ShortAddress
		{
			get
			{
				byte value;

				// Read as hexadecimal; text that fails to parse or exceeds 0xFF gives 0, while
				// "3F" gives 63.
				if (!Byte.TryParse(shortAddress.Text, System.Globalization.NumberStyles.HexNumber, null, out value))
				{
					return (0);
				}

				return (value);
			}
			set
			{
				// Two upper-case hex digits, so 10 becomes "0A".
				shortAddress.Text = value.ToString("X2");
			}
		}

		public uint RandomAddress
		{
			get
			{
				uint value;

				if (!UInt32.TryParse(randomAddress.Text, System.Globalization.NumberStyles.HexNumber, null, out value))
				{
					return (0);
				}

				return (value);
			}
			set
			{
				// Padded to at least six hex digits; larger values print more.
				randomAddress.Text = value.ToString("X6");
			}
		}

		public ChannelData	Data
		{
			get
			{
				// A new record is built from the current control state on every read.
				ChannelData result = new ChannelData();

				result.Groups = Groups;

				for (int i = 0; i < Scenes.Length; i++)
				{
					result.Scenes[i] = Scenes[i].DaliLevel;
				}

				result.FadeTime = FadeTime;
				result.FadeRate = FadeRate;

				result.MaxLevel = MaximumLevel;
				result.MinLevel = MinimumLevel;

				result.FailureLevel = (byte) sliderFailLevel.Value;
				result.StartLevel = (byte) sliderStartLevel.Value;

				result.ShortAddress = ShortAddress;
				result.RandomAddress = RandomAddress;

				return (result);
			}

			set
			{
				// Fields go through the same properties, so fade codes are normalised and unknown
				// ones select the first combo entry.
				Groups = value.Groups;

				for (int i = 0; i < Scenes.Length; i++)
				{
					Scenes[i].DaliLevel = value.Scenes[i];
				}

				FadeTime = value.FadeTime;
				FadeRate = value.FadeRate;

				MinimumLevel = value.MinLevel;
				MaximumLevel = value.MaxLevel;
				// Set again: a minimum above the old maximum was pulled down to it above.
				MinimumLevel = value.MinLevel;
	
				sliderFailLevel.Value = value.FailureLevel;
				sliderStartLevel.Value = value.StartLevel;

				ShortAddress = value.ShortAddress;
				RandomAddress = value.RandomAddress;
			}
		}
		#endregion
		public DaliChannel()
		{
			InitializeComponent();

			// Defaults
			fadeTime.SelectedIndex = 0;

			// Build group checkbox list
			int n = 0;

			// Boxes are stored in panel order, which therefore sets each group's bit number.
			foreach (Object item in groups.Children)
			{
				CheckBox check = item as CheckBox;

				if (item != null)
				{
					GroupCheck[n++] = check;
				}
			}

			// Build scene list
			n = 0;

			// Scene numbers follow panel position, starting at 0.
			foreach (Object item in scenes.Children)
			{
				if (item != null)
				{
					(item as SceneControl).SceneNumber = n;
					Scenes[n++] = item as SceneControl;
				}
			}

			// Reference resources to make combo boxes
			List<string> FadeStrings = new List<string>();

			// Fade rates
			string[] Rates = App.Current.FindResource("Fade_Rates") as string[];

			RateDecode = new uint[Rates.Length];
			n = 0;

			foreach (string entry in Rates)
			{
				// Splitting into at most two parts keeps any later colons inside the label.
				string[] parts = entry.Split(new char[] { ':' }, 2);

				// The code is hexadecimal, parsed with invariant formatting.
				RateDecode[n++] = UInt32.Parse(parts[0], System.Globalization.NumberStyles.HexNumber, System.Globalization.NumberFormatInfo.InvariantInfo);
				FadeStrings.Add(parts[1]);
			}

			fadeRate.ItemsSource = FadeStrings;

			// Fade times
			FadeStrings = new List<string>();

			string[] Times = App.Current.FindResource("Fade_Times") as string[];
			
			FadeDecode = new uint[Times.Length];
			n = 0;

			foreach (string entry in Times)
			{
				string[] parts = entry.Split(new char[] { ':' }, 2);

				FadeDecode[n++] = UInt32.Parse(parts[0], System.Globalization.NumberStyles.HexNumber, System.Globalization.NumberFormatInfo.InvariantInfo);
				FadeStrings.Add(parts[1]);
			}

			fadeTime.ItemsSource = FadeStrings;

			// Make combo box consistent
			FadeRate = 7;
			// These setters search the decode tables, so they must run after both are built; rate
			// code 7 selects its entry, or the first if absent.
			FadeTime = 0;

			// Set defaults
			sliderMinimum.Value = 1;
			sliderMaximum.Value = 254;

			sliderFailLevel.Value = 254;
			sliderStartLevel.Value = 254;
		}

		// Slider callbacks

		private void sliderMinimum_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// Slider may be changed before labels are created
			if (levelMinimum != null)
			{
				levelMinimum.Text = sliderMinimum.Value.ToString();
			}

			if (percentMinimum != null)
			{
				// E.g. level 254 shows 100.0% and level 1 shows 0.1%.
				percentMinimum.Text = string.Format("{0:F1}%", DaliCalc.DaliToPercent((byte) sliderMinimum.Value));
			}

			// Correct errors!
			if (sliderMaximum != null && sliderMaximum.Value < sliderMinimum.Value)
			{
				// Setting the value raises this handler again, which then finds the pair
				// consistent.
				sliderMinimum.Value = sliderMaximum.Value;
			}
		}

		private void sliderMaximum_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// Slider may be changed before labels are created
			if (levelMaximum != null)
			{
				levelMaximum.Text = sliderMaximum.Value.ToString();
			}

			if (percentMaximum != null)
			{
				percentMaximum.Text = string.Format("{0:F1}%", DaliCalc.DaliToPercent((byte) sliderMaximum.Value));
			}

			// Correct errors!
			if (sliderMinimum != null && sliderMinimum.Value > sliderMaximum.Value)
			{
				// The slider being moved is the one pushed back, so dragging the maximum below the
				// minimum stops it at the minimum.
				sliderMaximum.Value = sliderMinimum.Value;
			}
		}

		private void sliderFailLevel_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// Slider may be changed before labels are created
			if (levelFailLevel != null)
			{
				levelFailLevel.Text = sliderFailLevel.Value.ToString();
			}

			if (percentFailLevel != null)
			{
				// Level 255 shows MASK instead of a percentage.
				percentFailLevel.Text = (sliderFailLevel.Value == 255) ? "MASK" :
					string.Format("{0:F1}%", DaliCalc.DaliToPercent((byte) sliderFailLevel.Value));
			}
		}

		private void sliderStartLevel_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// Slider may be changed before labels are created
			if (levelStartLevel != null)
			{
				levelStartLevel.Text = sliderStartLevel.Value.ToString();
			}

			if (percentStartLevel != null)
			{
				percentStartLevel.Text = (sliderStartLevel.Value == 255) ? "MASK" :
					string.Format("{0:F1}%", DaliCalc.DaliToPercent((byte) sliderStartLevel.Value));
			}
		}
	}
}
