using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Elvozo.Utilities;

namespace Elvozo.Controls
{
    /// <summary>
    /// FpsMeter is a TextBlock control that counts the rendered frames (by using the CompositionRenderingHelper) and displays the calculated number (frames per second) every second.
    /// <para>
    /// The following example shows how to use the FpsMeter in XAML:
    /// <code lang="XML">
    /// &lt;local:FpsMeter Background="#7F000000" Padding="5 3" FontSize="12" Foreground="White" Margin="6 0" /&gt;
    /// </code>
    /// </para>
    /// </summary>
    public class FpsMeter : TextBlock, ICompositionRenderingSubscriber
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _isMeasuring;                   // true while subscribed to CompositionRendering events

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _isFirstSecond;                 // true in the first second

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _currentSecond;                  // the second in which the frames are currently counted

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _measuredFrames;                 // the number of frames rendered since _currentSecond; -1 before measuring starts

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private long _totalFrames;                   // the number of rendered frames since reset

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _totalSeconds;                   // the number of measured seconds since reset

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _displayFormatString;         // store formatString from DisplayFormatString property

        /// <summary>
        /// Gets the number of rendered frames from last Reset or from the moment the measuring started
        /// </summary>
        public long TotalFrames { get { return _totalFrames; } }

        /// <summary>
        /// Gets the number of measured seconds from the last call to Reset method or from the moment the measuring started
        /// </summary>
        public int TotalSeconds{  get { return _totalSeconds; } }


        /// <summary>
        /// Gets or sets the string that is used to display the meter's value.
        /// <para>Default format string is: "{0} FPS (avg: {1:0.0})" where {0} is the current number of frames and {1} is calculated average FPS per second.</para>
        /// <para>
        /// The format string can contain "{NL}" that will be replaced by the new line string.
        /// </para>
        /// </summary>
        /// <example>
        /// <code>
        /// FpsMeter1.DisplayFormatString = "{0} FPS{NL}({1}) AVG"; // adds a new line after "{0} FPS" so the output is something like this:
        ///
        /// 60 FPS
        /// (59.97) AVG
        /// </code>
        /// </example>
        public string DisplayFormatString
        {
            get { return _displayFormatString; }
            set
            {
                _displayFormatString = value;
                DisplayFramesForSecond(0, 0); // refresh FPS display because DisplayFormatString has been changed
            }
        }

        /// <summary>
        /// Initializes a new <see cref="FpsMeter"/> instance
        /// </summary>
        public FpsMeter()
        {
            DisplayFormatString = "{0} FPS (avg: {1:0.0})";

            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                // track IsVisible changes to subscribe to or unsubscribe from CompositionRendering events
                IsVisibleChanged += IsVisibleChangedHandler;
            }

            // Set default FPS display
            DisplayFramesForSecond(0, 0);
        }

        /// <summary>
        /// Clears TotalFrames and TotalSeconds
        /// </summary>
        public void Reset()
        {
            _totalFrames = 0;
            _totalSeconds = 0;
        }

        /// <summary>
        /// Subscribes to CompositionRendering events when the control becomes visible and
        /// unsubscribes from them when the control is hidden
        /// </summary>
        /// <param name="sender">the control</param>
        /// <param name="e">event args</param>
        private void IsVisibleChangedHandler(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                if (!_isMeasuring)
                {
                    _isMeasuring = true;
                    _measuredFrames = -1;  // in first rendering we only store the current second so we can start counting next
                    _totalFrames = 0;
                    _totalSeconds = 0;

                    CompositionRenderingHelper.Instance.Subscribe(this);
                }
            }
            else
            {
                if (_isMeasuring)
                {
                    CompositionRenderingHelper.Instance.Unsubscribe(this);
                    _isMeasuring = false;
                }
            }
        }


        void ICompositionRenderingSubscriber.OnRendering(EventArgs a)
        {
            int currentSecond = DateTime.Now.Second;

            if (!IsEnabled)
                return;

            if (_measuredFrames == -1)
            {
                _currentSecond = currentSecond;
                _measuredFrames = 1;
                _isFirstSecond = true;
            }
            else if (currentSecond == _currentSecond)
            {
                // still rendering in the same second => increase frames
                _measuredFrames++;
            }
            else
            {
                // Second changed
                // => display the frames of the previous second and start counting again
                if (_isFirstSecond)
                {
                    // The first second was not measured from its beginning => it is not displayed
                    _isFirstSecond = false;
                }
                else
                {
                    DisplayFramesForSecond(_measuredFrames, GetSecondsDif(_currentSecond, currentSecond));
                }

                _measuredFrames = 1; // set 1 because we are in a new frame
                _currentSecond = currentSecond;
            }
        }


        /// <summary>
        /// Calculates the seconds that passed between two times
        /// </summary>
        /// <param name="fromSecond">value between 0 and 59</param>
        /// <param name="toSecond">value between 0 and 59</param>
        /// <returns>the number of seconds between the 2 seconds</returns>
        private int GetSecondsDif(int fromSecond, int toSecond)
        {
            if (toSecond >= fromSecond)
                return toSecond - fromSecond;

            return (60 - fromSecond + toSecond);
        }

        private void DisplayFramesForSecond(int frames, int seconds)
        {
            _totalFrames += frames;

            if (_totalFrames < 0) // overflow
            {
                _totalFrames = frames;
                _totalSeconds = 1;
            }
            else
            {
                _totalSeconds += seconds;
            }

            double avg = _totalSeconds == 0 ? 0.0 : (Convert.ToDouble(_totalFrames) / Convert.ToDouble(_totalSeconds)); // calculate avg fps respecting measured seconds

            string formatString = DisplayFormatString.Replace("{NL}", Environment.NewLine);

            // display with format
            Text = string.Format(formatString, frames, avg);
        }
    }
}
