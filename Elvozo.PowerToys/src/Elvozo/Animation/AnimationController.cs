using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Elvozo.Utilities;
// ReSharper disable RedundantToStringCall

namespace Elvozo.Animation;

/// <summary>
/// AnimationController animates AnimationNodes - e.g. it can be used to animate camera's positions and orientation.
/// </summary>
/// <remarks>
/// AnimationController is a low level class from Elvozo.PowerToys namespace and is typically not used directly - it is a base class for CameraAnimation class.
/// <para>
/// AnimationController allows animating AnimationNodes (e.g. CameraAnimationNode):
/// 1. Add one or more AnimationNodes to AnimationNodes collection
/// 2. Set FramesPerSecond, AutoRepeat or AutoReverse properties
/// 3. Call StartAnimation method
/// </para>
/// </remarks>
public class AnimationController : Elvozo.Utilities.ICompositionRenderingSubscriber
{
    #region Constructor and Private Fields

    public AnimationController()
    {
        AutoStopAnimation       = true;
        FramesPerSecond         = 60;
        AnimationNodes          = new List<AnimationNodeBase>();
    }

    private double _currentFrameNumber = -1;

    private double _pausedTimeInSecondsSum;
    private DateTime _pauseStartTime;

    private DateTime _animationStartTime;

    private bool _isWaitingForLastFrameUpdated;

    private bool _isAnimationSubscribed;

    private double _startFrameNumber;

    protected bool isGoingBackwards;

    private List<AnimationNodeBase> _animationNodes;
        
    #endregion

    #region Public properties
    /// <summary>
    /// Gets or sets a list of AnimationNodes that should be controlled with this AnimationController.
    /// </summary>
    /// <remarks>
    /// The animation (eg. by calling StartAnimation method) starts the animation for all animation nodes together.
    /// <para>
    /// CameraAnimation class contains its own AnimationNodes collection that contain one or more CameraAnimationNode objects.
    /// </para>
    /// </remarks>
    /// <seealso cref="CurrentFrameNumber"/>
    public List<AnimationNodeBase> AnimationNodes
    {
        get { return _animationNodes; }
        private set { _animationNodes = value; }
    }

    /// <summary>
    /// Gets the DateTime when animation started.
    /// This is related to animation start but it can be paused and this is NOT the time when the animation is actually animating - CurrentFrameNumber can be lower then 0 for animations with delay.
    /// </summary>
    /// <remarks>
    /// Animation has duration of LastFrameNumber / FramesPerSecond.
    /// </remarks>
    /// <seealso cref="CurrentFrameNumber"/>
    public DateTime AnimationStartTime { get; protected set; }

    /// <summary>
    /// Returns true when animation is animating (it is in progress)
    /// </summary>
    /// <remarks>
    /// This property returnes true from the moment the animation has started until the animation stops (and then it is in wait delay).
    /// </remarks>
    public bool IsAnimating
    {
        get { return IsAnimationStarted && !IsAnimationPaused; }
    }

    /// <summary>
    /// Gets a value that indicates if animation was started and it is not stopped yet.
    /// This does not mean that the animation is animating - it can be paused.
    /// </summary>
    public bool IsAnimationStarted
    {
        get { return AnimationStartTime != DateTime.MinValue; }
    }

    /// <summary>
    /// Gets a value that indicates if animation is paused.
    /// </summary>
    public bool IsAnimationPaused
    {
        get { return _pauseStartTime != DateTime.MinValue; }
    }

    /// <summary>
    /// If True, the animation will be automatically repeated.
    /// </summary>
    public bool AutoRepeat { get; set; }

    /// <summary>
    /// If True, the animation will play until the end and then it will play backwards to the beginning (if AutoRepeat = true, the animation is inifinite)
    /// </summary>
    /// <remarks>
    /// This can create a bouncing ball effect.
    /// </remarks>
    public bool AutoReverse { get; set; }

    /// <summary>
    /// If True (true by default), then animation is automatically stopped when the LastKeyFrameStartPosition is played and AutoRepeat is False.
    /// </summary>
    public bool AutoStopAnimation { get; set; }

    /// <summary>
    /// Defines the frame rate for the animation.
    /// If AnimationNodes contain KeyFrames then the duration of the animation will be LastFrameNumber / FramesPerSecond
    /// </summary>
    public double FramesPerSecond { get; set; }

    /// <summary>
    /// Gets the value of the first frame number
    /// </summary>
    public double FirstFrameNumber
    {
        get
        {
            if (_animationNodes.Count == 0)
                return 0;

            return _animationNodes.Min(a => a.FirstFrameNumber);
        }
    }

    /// <summary>
    /// Gets the value of the last frame number
    /// </summary>
    public double LastFrameNumber
    {
        get
        {
            if (_animationNodes.Count == 0)
                return 0;

            return _animationNodes.Max(a => a.LastFrameNumber);
        }
    }

    /// <summary>
    /// Gets a value that indicates the current frame number for the animation.
    /// 0 is returned when the animation has not been started yet or when AnimationStartTime has not yet passed.
    /// </summary>
    public double CurrentFrameNumber
    {
        get { return _currentFrameNumber < 0 ? 0 : _currentFrameNumber; }
    }

    #endregion

    #region Events
    /// <summary>
    /// Occurs before animation frame is updated
    /// </summary>
    /// <remarks>
    /// This event is also called before the AnimationStarted event.
    /// <para>
    /// This event occurs before OnAfterFrameUpdated.
    /// </para>
    /// </remarks>
    public event EventHandler BeforeFrameUpdated;

    /// <summary>
    /// Occurs after animation frame is updated
    /// </summary>
    /// <remarks>
    /// This event is also called after the AnimationStarted event.
    /// <para>
    /// This event occurs after OnBeforeFrameUpdated.
    /// </para>
    /// </remarks>
    public event EventHandler AfterFrameUpdated;

    /// <summary>
    /// Occurs when animation is started
    /// </summary>
    public event EventHandler AnimationStarted;

    /// <summary>
    /// Occurs when animation is stopped (first it will fire OnAnimationCompleted if animation was not stopped manually).
    /// </summary>
    public event EventHandler AnimationStopped;

    /// <summary>
    /// Occurs when animation completed playing the last frame and the animation is stopped or when AutoRepeat is true, then this event occurs at every repeat.
    /// </summary>
    /// <remarks>
    /// This event occurse right befor AnimationStopped event.
    /// </remarks>
    public event EventHandler AnimationCompleted;

    #endregion

    #region Public Methods
    /// <summary>
    /// Start playing the animation from the first frame.
    /// </summary>
    /// <param name="subscribeToRenderingEvent">If subscribeToRenderEvent is true (default) AnimationController will subscribe to CompositionTarget.Rendering event internally and update animation with every frame - this will result in smooth animation.
    /// Set subscribeToRenderEvent to false to manualy manage the UpdateFrame method.</param>
    public virtual void StartAnimation(bool subscribeToRenderingEvent = true)
    {
        StartAnimation(startFrameNumber: 0, subscribeToRenderingEvent);
    }

    /// <summary>
    /// Start playing the animation from the specified startFrameNumber frame.
    /// </summary>
    /// <param name="startFrameNumber">start frame number</param>
    /// <param name="subscribeToRenderingEvent">If subscribeToRenderEvent is true (default) AnimationController will subscribe to CompositionTarget.Rendering event internally and update animation with every frame - this will result in smooth animation.
    /// Set subscribeToRenderEvent to false to manualy manage the UpdateFrame method.</param>
    public virtual void StartAnimation(double startFrameNumber, bool subscribeToRenderingEvent = true)
    {
        if (IsAnimating)
            return;

        if (IsAnimationPaused)
        {
            ResumeAnimation();
            return;
        }

        AnimationStartTime = DateTime.Now;

        GoToFrame(frameNumber: 0);

        _startFrameNumber = startFrameNumber;

        if (subscribeToRenderingEvent && !_isAnimationSubscribed)
        {
            Elvozo.Utilities.CompositionRenderingHelper.Instance.Subscribe(this);
            _isAnimationSubscribed = true;
        }

        _isWaitingForLastFrameUpdated = false;

        OnAnimationStarted();
    }

    /// <summary>
    /// Stop the animation
    /// </summary>
    public virtual void StopAnimation()
    {
        if (!IsAnimationStarted)
            return;

        AnimationStartTime      = DateTime.MinValue;
        _pauseStartTime         = DateTime.MinValue;
        _pausedTimeInSecondsSum = 0;

        if (_isAnimationSubscribed)
        {
            Elvozo.Utilities.CompositionRenderingHelper.Instance.Unsubscribe(this);
            _isAnimationSubscribed = false;
        }

        OnAnimationStopped();

        _currentFrameNumber = -1;
    }

    /// <summary>
    /// Pause the animation
    /// </summary>
    public virtual void PauseAnimation()
    {
        _pauseStartTime = DateTime.Now;
    }

    /// <summary>
    /// Resume the animation from last paused place (PauseAnimation)
    /// </summary>
    public virtual void ResumeAnimation()
    {
        // Add the time sinse the last render frame to _pausedTimeInSecondsSum
        AddPauseTimeSinceLastRender();

        _pauseStartTime = DateTime.MinValue;
    }

    /// <summary>
    /// Gets the duration in seconds from the animation start.
    /// </summary>
    /// <remarks>
    /// This method returns the time from the start of the animation.
    /// <para>
    /// To get the time when animation currently plays the animation, call the GetAnimationCurrentTimeInFrames method.
    /// </para>
    /// </remarks>
    /// <returns>passed time in seconds</returns>
    public double GetAnimationTimeInSeconds()
    {
        return GetAnimationTimeInSeconds(DateTime.Now);
    }

    /// <summary>
    /// Gets the duration in seconds from the animation start for the specified time.
    /// </summary>
    /// <param name="time">time in seconds</param>
    /// <returns>passed time in seconds</returns>
    public virtual double GetAnimationTimeInSeconds(DateTime time)
    {
        if (AnimationStartTime == DateTime.MinValue)
            return 0;

        AddPauseTimeSinceLastRender();

        double durationInSeconds = (time - AnimationStartTime).TotalSeconds - _pausedTimeInSecondsSum;

        // AnimationStartTime is modified with PlayDelay (set to future time), so we have to comensate by adding the startFrameNumber.
        if (!MathUtils.IsZero(_startFrameNumber) && !MathUtils.IsZero(FramesPerSecond))
            durationInSeconds += _startFrameNumber / FramesPerSecond;

        return durationInSeconds;
    }

    /// <summary>
    /// Gets the time in seconds when the animation is paused (paused duration is NOT included in the GetAnimationTimeInSeconds and CurrentFrameNumber values).
    /// </summary>
    /// <returns>pasued time in seconds</returns>
    public double GetAnimationPauseTimeInSeconds()
    {
        AddPauseTimeSinceLastRender();

        return _pausedTimeInSecondsSum;
    }

    /// <summary>
    /// GetFrameNumber calculates the current frame number based on the animation
    /// start time and current time.
    /// </summary>
    /// <returns>current frame number for animations based on the current time. If the animation was not started yet, -1 is returned.</returns>
    public double GetFrameNumber()
    {
        var passedTimeInSeconds = GetAnimationTimeInSeconds();
        return GetFrameNumber(passedTimeInSeconds);
    }

    /// <summary>
    /// GetFrameNumber calculates the frame number based on the animation start time and the durationInSeconds.
    /// </summary>
    /// <param name="animationTimeInSeconds">duration in seconds from the animation start that will be used to calculate the frame number.</param>
    /// <returns></returns>
    public virtual double GetFrameNumber(double animationTimeInSeconds)
    {
        double firstFrameNumber = FirstFrameNumber;
        double lastFrameNumber  = LastFrameNumber;
        double fps              = FramesPerSecond;

        if (fps <= 0)
            return -1;

        // lastFramePassTime is the time when current animation play should stop (except for AutoRepeat == true)
        // Normally this equals to LastHeadingKey.FrameNumber / FPS but camera can have also position and distance animations that can have longer durations.

        double firstFramePassTime = firstFrameNumber / fps;
        double lastFramePassTime  = lastFrameNumber / fps;

        isGoingBackwards = false;
        if (animationTimeInSeconds > lastFramePassTime) // we are after the last key frame
        {
            if (AutoReverse)
            {
                // We are in back playing mode
                // Wrap duration to the length of the first play (to the last frame time)
                // This way the modified duration will be inside 0 and AnimationPathDuration and MoveToKeyFrame can be called coreectly

                var animationCyclesCount = (int)(animationTimeInSeconds / lastFramePassTime);
                isGoingBackwards = (animationCyclesCount % 2) == 1; // play backwards on odd number
            }
            else
            {
                isGoingBackwards = false;
            }

            if (AutoRepeat || isGoingBackwards)
            {
                // wrap duration to 0 and durationInSeconds
                animationTimeInSeconds %= lastFramePassTime;

                if (isGoingBackwards)
                    animationTimeInSeconds = lastFramePassTime - animationTimeInSeconds;
            }
            else
            {
                if (AutoReverse)
                    return firstFrameNumber;

                return lastFrameNumber;
            }
        }

        if (animationTimeInSeconds < firstFramePassTime)
            return -1;

        // Set the current frame number
        var currentFrameNumber = FramesPerSecond * animationTimeInSeconds;

        return currentFrameNumber;
    }

    /// <summary>
    /// GoToFrame sets the animation to the specified frame.
    /// </summary>
    /// <remarks>
    /// This method is called from AnimationController when the animation is animating.
    /// </remarks>
    /// <param name="frameNumber">frame number</param>
    public void GoToFrame(double frameNumber)
    {
        if (MathUtils.IsSame(_currentFrameNumber, frameNumber))
            return;

        foreach (var animationNode in AnimationNodes)
            animationNode.GoToFrame(frameNumber);

        _currentFrameNumber = frameNumber;

        OnAfterFrameUpdated();
    }

    /// <summary>
    /// This method is called before a frame is updated and it fires the BeforeFrameUpdated event.
    /// </summary>
    protected virtual void OnBeforeFrameUpdated()
    {
        if (BeforeFrameUpdated != null)
            BeforeFrameUpdated(this, null);
    }

    /// <summary>
    /// This method is called after a frame was updated and it fires the AfterFrameUpdated event.
    /// </summary>
    protected virtual void OnAfterFrameUpdated()
    {
        if (AfterFrameUpdated != null)
            AfterFrameUpdated(this, null);
    }

    /// <summary>
    /// This method is called when the animation is started and it fires the AnimationStarted event.
    /// </summary>
    protected virtual void OnAnimationStarted()
    {
        if (AnimationStarted != null)
            AnimationStarted(this, null);
    }

    /// <summary>
    /// This method is called when the animation is stopped and it fires the AnimationStopped event.
    /// </summary>
    protected virtual void OnAnimationStopped()
    {
        if (AnimationStopped != null)
            AnimationStopped(this, null);
    }

    /// <summary>
    /// This method is called when the last animation frame was updated and it fires the AnimationCompleted event.
    /// </summary>
    protected virtual void OnAnimationCompleted()
    {
        if (AnimationCompleted != null)
            AnimationCompleted(this, null);

        _isWaitingForLastFrameUpdated = true;
    }
    #endregion

    #region Private Methods
    private void AddPauseTimeSinceLastRender()
    {
        if (_pauseStartTime == DateTime.MinValue)
            return; // not paused

        var now = DateTime.Now;
        _pausedTimeInSecondsSum += (now - _pauseStartTime).TotalSeconds;
        _pauseStartTime = now;
    }
    #endregion
        
    #region ICompositionRenderingSubscriber interface
    void Utilities.ICompositionRenderingSubscriber.OnRendering(EventArgs a)
    {
        if (!IsAnimating)
            return;

        OnBeforeFrameUpdated();

        var frameNumber = GetFrameNumber();
        GoToFrame(frameNumber);

        if (IsLastFrameMomentReached(frameNumber))
        {
            if (!_isWaitingForLastFrameUpdated)
                OnAnimationCompleted();

            if (AutoStopAnimation)
                StopAnimation();
        }
    }
    #endregion

    /// <summary>
    /// This method returns true when the last animation frame played and it returns fale of it this is not the case (yet).
    /// </summary>
    /// <param name="frameNumber">frame number</param>
    /// <returns>true when the last animation frame was reached; otherwise false</returns>
    private bool IsLastFrameMomentReached(double frameNumber)
    {
        if (!IsAnimationStarted)
            return false;

        bool isLastFramePlaying = false;

        if (!AutoRepeat)
        {
            if (AutoReverse)
            {
                if (frameNumber <= 0 && AnimationStartTime < DateTime.Now)
                    isLastFramePlaying = true;
            }
            else
            {
                if (frameNumber >= LastFrameNumber)
                    isLastFramePlaying = true;
            }
        }

        return isLastFramePlaying;
    }

    #region Dump and ToString methods
    /// <summary>
    /// Dump writes the animation description to standard output.
    /// </summary>
    public void Dump()
    {
        Elvozo.Utilities.Dumper.WriteDebug(GetDumpString());
    }

    /// <summary>
    /// Dump returns the animation description string.
    /// </summary>
    /// <returns>a string that describes the current animation</returns>
    public virtual string GetDumpString()
    {
        var sb = new System.Text.StringBuilder();

        var type = GetType();
        sb.Append(type.Name).AppendLine(":");

        sb.Append("FirstFrameNumber: ").AppendLine(FirstFrameNumber.ToString(CultureInfo.InvariantCulture));
        sb.Append("LastFrameNumber: ").AppendLine(LastFrameNumber.ToString(CultureInfo.InvariantCulture));

        sb.Append("FramesPerSecond: ").AppendLine(FramesPerSecond.ToString(CultureInfo.InvariantCulture));
        sb.Append("AutoRepeat: ").AppendLine(AutoRepeat.ToString());
        sb.Append("AutoReverse: ").AppendLine(AutoReverse.ToString());

        sb.AppendLine();
        sb.AppendLine("AnimationNodes:");

        foreach (var animationNode in AnimationNodes)
        {
            var animationNodeDumpString = animationNode.GetDumpString();
            animationNodeDumpString = Elvozo.Utilities.Dumper.IndentLines(animationNodeDumpString, ' ', 4);
            sb.AppendLine().AppendLine(animationNodeDumpString);
        }

        return sb.ToString();
    }
    #endregion
}
