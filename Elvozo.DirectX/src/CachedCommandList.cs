using System;

using Elvozo.DirectX;

using SharpDX.Direct3D11;

/// <summary>
/// Holds one recorded Direct3D command list with the state, material and geometry ids it was
/// recorded for, and disposes the list on Reset.
/// </summary>
internal class CachedCommandList
{
    public readonly int OwnerThreadId;

    private int _stateId;
    private int _materialId;
    private int _geometryId;
    private CommandList _commands;
    private Effect _sourceEffect;

    public int StateId
    {
        get { return _stateId; }
        private set { _stateId = value; }
    }

    public int MaterialId
    {
        get { return _materialId; }
        private set { _materialId = value; }
    }

    public int GeometryId
    {
        get { return _geometryId; }
        private set { _geometryId = value; }
    }

    public CommandList Commands
    {
        get { return _commands; }
        private set { _commands = value; }
    }

    public Effect SourceEffect
    {
        get { return _sourceEffect; }
        private set { _sourceEffect = value; }
    }

    /// <summary>
    /// Frame number when the command list was stored.
    /// </summary>
    public int FrameNumber { get; private set; }

    /// <summary>
    /// Index of the first rendered object (in the rendering queue) that is rendered by the command list.
    /// </summary>
    public int FirstObjectIndex { get; private set; }

    /// <summary>
    /// Index of the last rendered object (in the rendering queue) that is rendered by the command list.
    /// </summary>
    public int LastObjectIndex { get; private set; }


    public CachedCommandList(int ownerThreadId)
    {
        OwnerThreadId = ownerThreadId;
    }

    public void Initialize(int threadId, int stateId, int materialId, int geometryId, CommandList commandList, Effect effect)
    {
        // Only the thread given to the constructor may initialize this object.
        if (threadId != OwnerThreadId)
            throw new DXEngineException("PreparedCommandList Initialized on another thread than created");

        if (commandList == null)
            throw new ArgumentNullException("commandList");

        // Dispose previous command list
        if (Commands != null)
            Reset();
   
        StateId = stateId;
        MaterialId = materialId;
        GeometryId = geometryId;

        Commands = commandList;
        SourceEffect = effect;
    }

    /// <summary>
    /// Stores the command list that renders the objects from firstObjectIndex to lastObjectIndex in the specified frame.
    /// </summary>
    public void Store(int threadId, int frameNumber, int firstObjectIndex, int lastObjectIndex, CommandList commandList, Effect effect)
    {
        Initialize(threadId, -1, -1, -1, commandList, effect);

        FrameNumber = frameNumber;
        FirstObjectIndex = firstObjectIndex;
        LastObjectIndex = lastObjectIndex;
    }

    public void Reset()
    {
        // Ids of -1 mark the empty state. SourceEffect is released here but not disposed.
        StateId = -1;
        MaterialId = -1;
        GeometryId = -1;

        if (Commands != null)
        {
            Commands.Dispose();
            Commands = null;
        }

        SourceEffect = null;
    }
}
