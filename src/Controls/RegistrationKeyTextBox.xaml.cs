/*
 * Formats a registration key as the user types it, into four groups of four uppercase letters or
 * digits joined by dashes, and shows a grey italic placeholder while the box is empty.
 * PreviewTextInput refuses characters that would break the pattern and marks accepted ones.
 * TextChanged then rebuilds the whole text, moves the caret back into place and reports through
 * OnCanContinue whether the key is complete.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace InstallWizard.Controls
{
    public partial class RegistrationKeyTextBox : TextBox, IDelayedContinue
    {
        /// <summary>
        /// Matches only a complete key, for example ABCD-1234-EFGH-5678.
        /// </summary>
        private static Regex _registrationKeyRegex = new Regex(@"^[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$");
        /// <summary>
        /// Accepts any partial key of up to 16 characters; PreviewTextInput tests it against text
        /// with the dashes removed.
        /// </summary>
        private static Regex _registrationKeyInputRegex = new Regex(@"^[A-Z0-9]{0,4}-?[A-Z0-9]{0,4}-?[A-Z0-9]{0,4}-?[A-Z0-9]{0,4}$");
        private static readonly string _emptyKeyString = "Bitte Schlüssel eingeben";


        /// <summary>
        /// Set when PreviewTextInput accepts a character and cleared by the next TextChanged, so
        /// typing can add a trailing dash but deleting cannot bring one back.
        /// </summary>
        private bool characterAddedToKey = false;
        private bool tbRegisterInputcheckRunning = false;

        /// <summary>
        /// Sends a message for each key input.
        /// </summary>
        public event EventHandler.CanContinueEventHandler OnCanContinue;

        /// <summary>
        /// Checks if current input is a proper registration key
        /// </summary>
        /// <returns>True on correct and input, false otherwise</returns>
        public bool IsKeyCorrect { get { return _registrationKeyRegex.IsMatch(Text); } }

        public RegistrationKeyTextBox() : base()
        {

            InitializeComponent();

        }

        /// <summary>
        /// Strips all dashes and cuts the rest into chunks of four, e.g. ABCDEFGHI gives
        /// ABCD-EFGH-I; when a character was just typed and 4, 8 or 12 characters remain, a dash is
        /// appended, so ABCD becomes ABCD-.
        /// </summary>
        private string ToRegistryKeyString(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return "";
            input = input.Replace("-", "");

            var list = new System.Collections.Generic.List<string>();
            string remaining = input;
            while (remaining.Length > 4)
            {
                list.Add(remaining.Substring(0, 4));
                remaining = remaining.Substring(4);
            }
            list.Add(remaining);
            return string.Join("-", list) + ((characterAddedToKey && input.Length < 16 && input.Length % 4 == 0) ? "-" : "");
        }

        private void this_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            string currentInput = this.Text.Replace("-", "");
            // Input is refused once 16 key characters exist, or when the current text plus the
            // typed text, both without dashes, no longer fits the partial pattern.
            if (currentInput.Length >= 16 || !_registrationKeyInputRegex.IsMatch(currentInput + e.Text.Replace("-", "")))
            {
                e.Handled = true;
            }
            else
                characterAddedToKey = true;
        }

        private void this_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder is left as it is, so GotFocus still recognises it.
            if (tbRegisterInputcheckRunning || Text == _emptyKeyString)
            {
                // Important. Prevents loop when caret is set to the end!
                return;
            }
            // Setting Text below raises TextChanged again; this flag makes that nested call return
            // at once.
            tbRegisterInputcheckRunning = true;

            // The caret is turned into a count of key characters, then one dash is added for each
            // full group before it, e.g. a caret at 4 after typing ABCD gives 4 + 4/4 = 5, just
            // after the new dash.
            int caretPosition = this.CaretIndex;
            caretPosition -= this.Text.Substring(0, caretPosition).Count(x => x == '-');
            caretPosition += caretPosition / 4;
            Text = ToRegistryKeyString(this.Text.ToUpper().Replace("Ö", "O").Replace("Ü", "U"));
            this.characterAddedToKey = false;
            this.CaretIndex = caretPosition;

            if (OnCanContinue != null)
                OnCanContinue(this, IsKeyCorrect);
            tbRegisterInputcheckRunning = false;
        }


        private void this_GotFocus(object sender, RoutedEventArgs e)
        {
            if (Text == _emptyKeyString)
            {
                Text = ""; // Empty, clear content
                Foreground = Brushes.Black;
                FontStyle = FontStyles.Normal;
            }
        }

        private void this_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(Text))
            { // If emtpy, add initial text again
                Text = _emptyKeyString;
                Foreground = Brushes.LightGray;
                FontStyle = FontStyles.Italic;
            }
        }
        private void TextBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Init text, unless a key was filled in before the box was shown
            if (string.IsNullOrEmpty(Text))
                Text = _emptyKeyString;
        }
    }
}
