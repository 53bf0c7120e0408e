/*
 * Serves as a progress sink with no window of its own for the SDK's IProgressForm interface.
 * Callers set Text, Caption, Minimum, Maximum and Position, and each setter forwards only real
 * changes to a matching event whose handlers come in through the constructor. Each event starts
 * with an empty lambda, so raising it never needs a null check. Hide, Show and ShowAlways have
 * empty bodies, so any visible effect comes from the handlers.
 */
using AMTANGEE.SDK;

namespace InstallWizard.Tasks
{
    public class ProgressThing : IProgressForm
    {
        public delegate void TextChangedEventHandler(string newValue, string oldValue);
        /// <summary>
        /// Handlers get the new value first and the previous value second.
        /// </summary>
        public event TextChangedEventHandler OnTextChanged = (newValue, oldValue) => { };

        private string text;
        public string Text
        {
            get => this.text;
            set
            {
                // String != compares by value. With the field starting at null, assigning ""
                // raises the event with oldValue null, while assigning null again raises nothing.
                if (value != this.text)
                {
                    this.OnTextChanged(value, this.text);
                }
                this.text = value;
            }
        }

        public delegate void CaptionChangedEventHandler(string newValue, string oldValue);
        public event CaptionChangedEventHandler OnCaptionChanged = (newValue, oldValue) => { };

        private string caption;
        public string Caption
        {
            get => this.caption;
            set
            {
                if (value != this.caption)
                {
                    this.OnCaptionChanged(value, this.caption);
                }
                this.caption = value;
            }
        }

        public delegate void MinimumChangedEventHandler(int newValue, int oldValue);
        public event MinimumChangedEventHandler OnMinimumChanged = (newValue, oldValue) => { };

        private int minimum;
        public int Minimum
        {
            get => this.minimum;
            set
            {
                if (value != this.minimum)
                {
                    this.OnMinimumChanged(value, this.minimum);
                }
                this.minimum = value;
            }
        }

        public delegate void MaximumChangedEventHandler(int newValue, int oldValue);
        public event MaximumChangedEventHandler OnMaximumChanged = (newValue, oldValue) => { };

        private int maximum;
        public int Maximum
        {
            get => this.maximum;
            set
            {
                if (value != this.maximum)
                {
                    this.OnMaximumChanged(value, this.maximum);
                }
                this.maximum = value;
            }
        }

        public delegate void PositionChangedEventHandler(int newValue, int oldValue);
        public event PositionChangedEventHandler OnPositionChanged = (newValue, oldValue) => { };

        private int position;
        public int Position
        {
            get => this.position;
            set
            {
                if (value != this.position)
                {
                    // The event fires before the field is written, so a handler reading Position
                    // still sees the old value. Moving from 3 to 5 calls handlers with (5, 3)
                    // while Position returns 3, and setting 5 again fires nothing.
                    this.OnPositionChanged(value, this.position);
                }
                this.position = value;
            }
        }

        /// <summary>
        /// Position and Maximum handlers have no default, so callers must pass them. The other
        /// three default to null and are attached only when given.
        /// </summary>
        public ProgressThing(
            PositionChangedEventHandler positionChangedEventHandler,
            MaximumChangedEventHandler maximumChangedEventHandler,
            MinimumChangedEventHandler minimumChangedEventHandler = null,
            CaptionChangedEventHandler captionChangedEventHandler = null,
            TextChangedEventHandler textChangedEventHandler = null
            )
        {
            this.OnPositionChanged += positionChangedEventHandler;
            this.OnMaximumChanged += maximumChangedEventHandler;
            if (minimumChangedEventHandler != null) this.OnMinimumChanged += minimumChangedEventHandler;
            if (captionChangedEventHandler != null) this.OnCaptionChanged += captionChangedEventHandler;
            if (textChangedEventHandler != null) this.OnTextChanged += textChangedEventHandler;
        }

        public void Hide() { }
        public void Show() { }
        public void ShowAlways() { }
    }
}
