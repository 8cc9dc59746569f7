/*
 * A TextBox that accepts only characters from AllowedChars, whether typed or pasted, and can strip
 * leading zeros after each character. Typed text and the Paste command are both intercepted and
 * fed one character at a time through Insert_Char, so the base TextBox never inserts text itself.
 */
using System;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ud700Dali
{
    public class SNEditor : TextBox
    {
        static SNEditor()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SNEditor), new FrameworkPropertyMetadata(typeof(SNEditor)));
        }

        public string AllowedChars { get; set; } = "0123456789";

        public bool RemoveLeadingZero { get; set; }

        public SNEditor()
        {
            CommandManager.AddPreviewExecutedHandler(this, OnPreviewExecuted);
            RemoveLeadingZero = true;
        }


        /// <summary>
        /// Letters are upper-cased before the check, so AllowedChars should list upper-case
        /// letters. A character is dropped when it is not allowed or when Text already has
        /// MaxLength characters.
        /// </summary>
        private void Insert_Char( char ch)
        {
            int index = SelectionStart;

            ch = char.ToUpper(ch);
            if (AllowedChars.IndexOf(ch) >= 0 )
            {
                if(Text.Length < MaxLength)
                {
                    SelectedText = ch.ToString();
                    // Setting SelectedText leaves the inserted character selected, so adding its
                    // length puts the caret right after it.
                    SelectionStart = index + SelectionLength;
                    SelectionLength = 0;
                }
            }

            if (RemoveLeadingZero)
            {
                string text = Text;

                index = SelectionStart;

                // remove leading zeros

                while (text != null && text.Length > 1 && text[0] == '0')
                {
                    text = text.Substring(1);

                    if (index > 0)
                    {
                        index--;
                    }
                }

                Text = text;
                SelectionStart = index;
                SelectionLength = 0;
            }

        }
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            for(int j = 0; j < e.Text.Count(); j++)
            {
                Insert_Char(e.Text[j]);
            }

            e.Handled = true;
        }


        void OnPreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Only Paste is replaced, so other commands such as Copy run normally.
            if (e.Command == ApplicationCommands.Paste)
            {
                string text = Clipboard.GetText();

                if (text != null)
                {
                    for (int j = 0; j < text.Length; j++ )
                    {
                        Insert_Char( text[j]);
                    }
                }

                e.Handled = true;
            }
        }
    }
}
