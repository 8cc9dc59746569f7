/*
 * Edits one scene's level as a percentage, with a check box that switches the scene between a
 * level and the masked value 255, shown as "MASK". DaliLevel links the control to the rest of the
 * program: it converts between the percentage text and a level with DaliCalc. Its setter updates
 * the check box, text and percent sign together. OnPreviewTextInput filters key input to the text
 * box. Leaving the box rewrites the text through DaliLevel, so it shows the percentage of an
 * actual level.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ud700Dali
{
    /// <summary>
    /// Interaction logic for SceneControl.xaml
    /// </summary>
    public partial class SceneControl : UserControl
    {
        /// <summary>
        /// Digits are refused once the text holds this many characters; separators and signs are
        /// not limited by it.
        /// </summary>
        const int MaxLength = 6;

        /// <summary>
        /// MinValue is the fallback for unparsable text, and only a negative MinValue allows '-' to
        /// be typed.
        /// </summary>
        double _min_value = 0.0;
        double _max_value = 100.0;

        public SceneControl()
        {
            InitializeComponent();
            DaliLevel = 255;
        }

        public double MinValue
        {
            get { return _min_value; }
            set { _min_value = value; }
        }
        public double MaxValue
        {
            get { return _max_value; }
            set { _max_value = value; }
        }

        public double Value
        {
            get 
            {
                // Unchecked means masked, so 255 is returned whatever the text says. Checked text
                // accepts either ',' or '.' as the decimal separator, and unparsable text counts
                // as MinValue.
                if(checkEnable.IsChecked == true)
                {
                    double value;

                    if(!double.TryParse(textValue.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                    {
                        value = _min_value;
                    }
                    return value;
                }
                return 255.0;
            }
            // Formats with at most one decimal in the current culture, so 12.34 shows as "12.3".
            set { textValue.Text = string.Format("{0:0.#}", value); }
        }

        /// <summary>
        /// Set while the DaliLevel setter changes the check box, so the Checked and Unchecked
        /// handlers don't call back into DaliLevel.
        /// </summary>
        bool check_lock = false;

        public byte DaliLevel
        {
            // A 255 from the Value getter passes through as the masked level, and any other
            // percentage is converted by DaliCalc.
            get { return (Value == 255) ? (byte) 255 : DaliCalc.PercentToDali(Value); }
            set 
            {
                try
                {
                    check_lock = true;  // ignore check change if we're actualy setting the value
                    // Any level other than 255 shows its percentage and checks the box. 255
                    // unchecks it and shows MASK, with the text box disabled.
                    if (value != 255)
                    {
                        Value = DaliCalc.DaliToPercent(value);
                        checkEnable.IsChecked = true;
                    }
                    else
                    {
                        checkEnable.IsChecked = false;
                        textValue.Text = "MASK";
                    }
                    textValue.IsEnabled = checkEnable.IsChecked == true;
                    textPerc.Visibility = textValue.IsEnabled ? Visibility.Visible : Visibility.Hidden;
                }
                finally
                {
                    check_lock = false;
                }
            }
        }

        private int SceneNumber_ = 0;

        public int SceneNumber
        {
            get { return SceneNumber_; }
            set 
            {
                SceneNumber_ = value;
                sceneNumber.Text = string.Format("{0} ", value);
            }
        }

        double sat(double value)
        {
            return Math.Max(_min_value, Math.Min(_max_value, value));
        }

        private void textValue_TextChanged(object sender, TextChangedEventArgs e)
        {
  
        }



        /// <summary>
        /// A check by the user starts the scene at level 0. When DaliLevel itself checks the box,
        /// only the percent sign is updated.
        /// </summary>
        private void checkEnable_Checked(object sender, RoutedEventArgs e)
        {
            if (!check_lock)
            {
                DaliLevel = 0;
            }

            textPerc.Visibility = Visibility.Visible;
        }

        private void checkEnable_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!check_lock)
            {
                DaliLevel = 255;
            }
            textPerc.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Round-trips the typed percentage through a level, so the text snaps to the percentage
        /// that level really gives.
        /// </summary>
        private void OnLostFocus(object sender, RoutedEventArgs e)
        {
            Value = DaliCalc.DaliToPercent(DaliLevel);
        }

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            for (int j = 0; j < e.Text.Count(); j++)
            {
                char ch = e.Text[j];

                int index = textValue.SelectionStart;
                // A separator replaces any existing one. The selection is deleted, every ',' or
                // '.' is removed (moving the caret back when it stood after one), and then the new
                // separator is inserted. For example, "12.5" with the caret at the end becomes
                // "125,".
                if (ch == ','  || ch == '.' )
                {
                    // remove selection, if any

                    textValue.SelectedText = "";
                    textValue.SelectionStart = index + textValue.SelectionLength;
                    textValue.SelectionLength = 0;

                    for (; ; )
                    {
                        index = textValue.SelectionStart;
                        string text = textValue.Text;
                        int found = text.IndexOf(',');
                        if (found < 0)
                        {
                            found = text.IndexOf('.');
                        }

                        if (found < 0)
                        {
                            break;
                        }

                        text = text.Substring(0, found) + text.Substring(found + 1);
                        textValue.Text = text;
                        if (index > found)
                        {
                            index--;
                        }
                        textValue.SelectionStart = index;
                    }

                    textValue.SelectedText = ch.ToString();
                    textValue.SelectionStart = textValue.SelectionStart + 1;
                    textValue.SelectionLength = 0;
                }
                else if (char.IsDigit(ch))
                {
                    // remove selection, if any

                    if (textValue.Text.Length < MaxLength)
                    {
                        textValue.SelectedText = ch.ToString();
                        textValue.SelectionStart = index + textValue.SelectionLength;
                        textValue.SelectionLength = 0;
                    }
                }
                else if (ch == '-')
                {
                    // '-' toggles a leading minus, keeping the caret on the same digit, but only
                    // when MinValue is negative.
                    if (_min_value < 0)
                    {
                        string text = textValue.Text;

                        if (text.Length == 0)
                        {
                            textValue.Text = "-";
                            textValue.SelectionStart = 1;
                        }
                        else if (text[0] == '-')
                        {
                            textValue.Text = text.Substring(1);
                            if (index > 0)
                            {
                                textValue.SelectionStart = index - 1;
                            }
                        }
                        else
                        {
                            textValue.Text = "-" + text;
                            textValue.SelectionStart = index + 1;
                        }
                    }

                }
                else if (ch == '+')
                {
                    // '+' only removes a leading minus and never adds a sign.
                    string text = textValue.Text;
                    if (text.Length > 0 && text[0] == '-')
                    {
                        textValue.Text = text.Substring(1);
                        if (index > 0)
                        {
                            textValue.SelectionStart = index - 1;
                        }
                    }

                }
            }

            // Every character, allowed or not, is marked handled, so the TextBox never inserts
            // input on its own.
            e.Handled = true;
        }
    }
}
