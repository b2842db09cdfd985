using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Elvozo.DirectX.Models;

/// <summary>
/// InstancedText holds information about one 3D text that was added to InstancedTextNode.
/// <para>
/// The text is moved, rotated and scaled by using the WorldMatrix.
/// </para>
/// </summary>
/// <seealso cref="InstancedTextNode" />
public class InstancedText
{
	/// <summary>
	/// Null once the text is removed; every public change method checks this first.
	/// </summary>
	private InstancedTextNode _instancedTextGroup; // one InstancedText in one InstancedTextNode
	/// <summary>
	/// Positions of this text's triangles in the node's buffers; the node sets them again through
	/// SetIndexes when the layout changes.
	/// </summary>
	private int[] _trianglesPositionsInBuffers;
	private int[] _meshInstancesIndex;
	/// <summary>
	/// Keeps the color to restore on Show; ChangeColor updates it while the text is hidden.
	/// </summary>
	private Color _colorBeforeHide;
	private string _text;
	private Color _color;
	private Matrix3D _worldMatrix;
	private bool _hasBackSide;
	private Rect3D _textBounds;
	private bool _isVisible;

	/// <summary>
	/// Gets the string that represents the added InstancedText.
	/// </summary>
	public string Text
	{
		get { return this._text; }
		private set { this._text = value; }
	}

	/// <summary>
	/// Gets the Color of the added InstancedText.
	/// </summary>
	public Color Color
	{
		get { return this._color; }
		private set { this._color = value; }
	}

	/// <summary>
	/// Gets the WorldMatrix that is uset for positiong and orienting of the added InstancedText.
	/// </summary>
	public Matrix3D WorldMatrix
	{
		get { return this._worldMatrix; }
		private set { this._worldMatrix = value; }
	}

	/// <summary>
	/// Gets a boolean value that specifies if the added InstancedText has 3D back side (the text is not flat - it has depth).
	/// <para>
	/// This value is set when InstancedTextNode is created in  AddInstance methids: InstancedTextNode.AddText
	/// </para>
	/// </summary>
	public bool HasBackSide
	{
		get { return this._hasBackSide; }
		private set { this._hasBackSide = value; }
	}

	/// <summary>
	/// Gets the bounds (Rect3D) of the added InstancedText.
	/// </summary>
	public Rect3D TextBounds
	{
		get { return this._textBounds; }
		private set { this._textBounds = value; }
	}

	/// <summary>
	/// Gets a value that indicates if text is visible (when added it is visible, when Hide method is called it is hidden).
	/// </summary>
	public bool IsVisible
	{
		get { return this._isVisible; }
		private set { this._isVisible = value; }
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="InstancedText" /> class.
	/// <para>
	/// This method is wrapped with InstancedTextNode.AddText method that should be used instead of directly creating new instance of InstancedText.
	/// </para>
	/// </summary>
	/// <param name="instancedTextGroup">The InstancedTextGroup to which the text will be added.</param>
	/// <param name="trianglesPositionsInBuffers">The indexes in the Positions array in EffectInstancingNode for created text.</param>
	/// <param name="meshInstancesIndex">The indexes in the InstancingInfo array in EffectInstancingNode for created text.</param>
	/// <param name="text">The string that will be displayed as text.</param>
	/// <param name="color">The Color of the added text.</param>
	/// <param name="worldMatrix">The Matrix3D that is uset for positiong and orienting of the added InstancedText.</param>
	/// <param name="hasBackSide">
	/// A boolean value that specifies if the added InstancedText has 3D back side (the text is not flat - it has depth).
	/// </param>
	/// <param name="textBounds">The Rect3D bounds of the added InstancedText.</param>
	internal InstancedText(InstancedTextNode instancedTextGroup, int[] trianglesPositionsInBuffers, int[] meshInstancesIndex, string text, Color color, Matrix3D worldMatrix, bool hasBackSide, Rect3D textBounds)
	{
		_instancedTextGroup = instancedTextGroup;
		_trianglesPositionsInBuffers = trianglesPositionsInBuffers;
		_meshInstancesIndex = meshInstancesIndex;

		this.Text = text;
		this.Color = color;
		this.WorldMatrix = worldMatrix;
		this.HasBackSide = hasBackSide;
		this.TextBounds = textBounds;

		// A text created with alpha 0 starts hidden, so Show restores _colorBeforeHide, which is
		// still the default transparent black unless ChangeColor sets it first.
		if (color.A > 0)
			this.IsVisible = true;
	}
	/// <summary>
	/// Creates a text with no buffer indexes; SetIndexes has to supply them before any change is
	/// drawn.
	/// </summary>
	internal InstancedText(InstancedTextNode instancedTextGroup, string emptyText, Color color, Matrix3D worldMatrix, bool hasBackSide)
	{
		_instancedTextGroup = instancedTextGroup;

		this.Text = emptyText;
		this.Color = color;
		this.WorldMatrix = worldMatrix;
		this.HasBackSide = hasBackSide;

		if (color.A > 0)
			this.IsVisible = true;
	}

    internal void GetIndexes(out int[] trianglesPositionsInBuffers, out int[] meshInstancesIndex)
    {
        trianglesPositionsInBuffers = _trianglesPositionsInBuffers;
        meshInstancesIndex = _meshInstancesIndex;
    }

    internal void SetIndexes(int[] trianglesPositionsInBuffers, int[] meshInstancesIndex, Rect3D textBounds)
    {
        _trianglesPositionsInBuffers = trianglesPositionsInBuffers;
        _meshInstancesIndex = meshInstancesIndex;
        TextBounds = textBounds;
    }


    /// <summary>
    /// Hides the InstancedText if it is in visible state.
    /// <para>
    /// Color of the text is changed to transparent color (actually the Color.A component is set to 0).
    /// </para>
    /// <para>
    /// If the text is already hidden then this method does nothing.
    /// </para>
    /// </summary>
    /// <exception cref="System.Exception">InstancedText was already removed from the InstancedTextNode.</exception>
    public void Hide()
	{
		CheckIfNotRemoved();

		if (!this.IsVisible)
			return;

		_colorBeforeHide = this.Color;

		// Hiding only sets alpha to 0, so the triangles stay in the buffers and Show does not need
		// to rebuild them.
		var transparentColor = Color.FromArgb(0, 0, 0, 0);
		_instancedTextGroup.UpdateCharsColor(this, ref transparentColor); // Set transparent color - hides the text

		this.IsVisible = false;
	}

	/// <summary>
	/// Shows the InstancedText if it is in hiden (transparent) state.
	/// <para>
	/// Color of the text is set back to the Color that was used when text was created or was last set with the ChangeColor method.
	/// </para>
	/// <para>
	/// If the text is already visible then this method does nothing.
	/// </para>
	/// </summary>
	/// <exception cref="System.Exception">InstancedText was already removed from the InstancedTextNode.</exception>
	public void Show()
	{
		CheckIfNotRemoved();

		if (this.IsVisible)
			return;

		// Set before ChangeColor, which only writes the color while the text is visible.
		this.IsVisible = true;

		ChangeColor(_colorBeforeHide);
	}

	/// <summary>
	/// Changes the color of the InstancedText.
	/// <para>
	/// If the text is currently hidden (transparent) then the color change will be applied after Show method is called.
	/// </para>
	/// </summary>
	/// <param name="color">The new Color that will be applied to the text.</param>
	/// <exception cref="System.Exception">InstancedText was already removed from the InstancedTextNode.</exception>
	public void ChangeColor(Color color)
	{
		CheckIfNotRemoved();

		if (!this.IsVisible)
		{
			_colorBeforeHide = color;
			return;
		}

		// The node is updated before Color is stored, so if it throws, Color still holds the old
		// value.
		_instancedTextGroup.UpdateCharsColor(this, ref color);

		this.Color = color;
	}

	/// <summary>
	/// Moves the InstancedText.
	/// </summary>
	/// <param name="moveVector">The Vector3D that specifies the direction of moving the text.</param>
	/// <exception cref="System.Exception">InstancedText was already removed from the InstancedTextNode.</exception>
	public void Move(Vector3D moveVector)
	{
		CheckIfNotRemoved();

		// The node moves the existing triangles by the vector; the matrix offset is then shifted
		// by the same amount, for example an offset of (1,2,3) moved by (0,0,5) becomes (1,2,8).
		_instancedTextGroup.UpdateCharsPositionOffset(this, ref moveVector);

		var newWorldMatrix = this.WorldMatrix;
		newWorldMatrix.OffsetX += moveVector.X;
		newWorldMatrix.OffsetY += moveVector.Y;
		newWorldMatrix.OffsetZ += moveVector.Z;

		this.WorldMatrix = newWorldMatrix;
    }

    /// <summary>
    /// Sets a new world matrix for the InstancedText.
    /// </summary>
    /// <param name="newWorldMatrix">Matrix3D</param>
    /// <exception cref="System.Exception">InstancedText was already removed from the InstancedTextNode.</exception>
    public void SetWorldMatrix(Matrix3D newWorldMatrix)
	{
		CheckIfNotRemoved();

		this.WorldMatrix = newWorldMatrix;
		// The text is rebuilt with its current string so the new matrix is applied to every
		// triangle.
		_instancedTextGroup.SetText(this, this.Text);

		// Parents are notified because the text's bounds may have moved.
		_instancedTextGroup.NotifyAllParentSceneNodesChange(SceneNode.SceneNodeDirtyFlags.ChildBoundsChanged);
	}

	/// <summary>
	/// Sets a new world matrix for the InstancedText.
	/// </summary>
	/// <param name="newWorldMatrix">Matrix3D</param>
	/// <exception cref="System.Exception">InstancedText was already removed from the InstancedTextNode.</exception>
	public void SetWorldMatrix(ref Matrix3D newWorldMatrix)
	{
		CheckIfNotRemoved();

		this.WorldMatrix = newWorldMatrix;
		_instancedTextGroup.SetText(this, this.Text);

		_instancedTextGroup.NotifyAllParentSceneNodesChange(SceneNode.SceneNodeDirtyFlags.ChildBoundsChanged);
    }

    /// <summary>
    /// Changes the size and orientation of the InstancedText.
    /// <para>
    /// The default TextSize is 1.0 (and if it is changed there by the InstancedText will be larger or smaller).
    /// </para>
    /// </summary>
    /// <param name="textDirection">The direction of the text.</param>
    /// <param name="upDirection">The up direction.</param>
    /// <param name="normalDirection">The normalDirection.</param>
    /// <param name="textSize">The text size.</param>
    /// <exception cref="System.Exception">InstancedText was already removed from the InstancedTextNode.</exception>
    public void SetOrientation(ref Vector3D textDirection, ref Vector3D upDirection, ref Vector3D normalDirection, double textSize)
	{
		// Rows are the text, up and normal axes scaled by textSize, and the position is kept; the
		// axes are used as given, so ones that are not unit length also scale the text.
		var newWorldMatrix = new Matrix3D(
			textDirection.X  * textSize, textDirection.Y  * textSize, textDirection.Z  * textSize, 0,
			upDirection.X    * textSize, upDirection.Y    * textSize, upDirection.Z    * textSize, 0,
			normalDirection.X * textSize, normalDirection.Y * textSize, normalDirection.Z * textSize, 0,
			WorldMatrix.OffsetX,            WorldMatrix.OffsetY,       WorldMatrix.OffsetZ,         1);
		
		SetWorldMatrix(ref newWorldMatrix);
	}

	/// <summary>
	/// Changes the orientation of the InstancedText and preserves its current size.
	/// </summary>
	/// <param name="textDirection">The text direction.</param>
	/// <param name="upDirection">The up direction.</param>
	/// <exception cref="System.Exception">InstancedText was already removed from the InstancedTextNode.</exception>
	public void SetOrientation(Vector3D textDirection, Vector3D upDirection)
	{
		// Normalizes the axes so that only the preserved size sets the scale; the normal is their
		// cross product, which has unit length only when the two axes are perpendicular.
		textDirection.Normalize();
		upDirection.Normalize();

		var normalDirection = Vector3D.CrossProduct(textDirection, upDirection);

		// The length of the first row is the current size, for example a row of (2,0,0) gives a
		// size of 2.
		var textSize = new Vector3D(WorldMatrix.M11, WorldMatrix.M12, WorldMatrix.M13).Length;

		var newWorldMatrix = new Matrix3D(
			textDirection.X   * textSize, textDirection.Y  * textSize, textDirection.Z  * textSize, 0,
			upDirection.X     * textSize, upDirection.Y    * textSize, upDirection.Z    * textSize, 0,
			normalDirection.X * textSize, normalDirection.Y * textSize, normalDirection.Z * textSize, 0,
			WorldMatrix.OffsetX,          WorldMatrix.OffsetY,          WorldMatrix.OffsetZ,          1);
		
		SetWorldMatrix(ref newWorldMatrix);
	}

	/// <summary>
	/// Gets the text size.
	/// </summary>
	/// <returns>textSize</returns>
	public double GetTextSize()
	{
		return new Vector3D(WorldMatrix.M11, WorldMatrix.M12, WorldMatrix.M13).Length;
	}

	/// <summary>
	/// Changes the current text.
	/// </summary>
	/// <param name="newText">The new text.</param>
	/// <exception cref="System.Exception">InstancedText was already removed from the InstancedTextNode.</exception>
	public void ChangeText(string newText)
	{
		CheckIfNotRemoved();

		// The node rebuilds the geometry before Text is updated; if it throws, Text keeps the old
		// string.
		_instancedTextGroup.SetText(this, newText);
		this.Text = newText;
	}

	internal bool Remove(InstancedTextNode instancedTextNode)
	{
		if (_instancedTextGroup == null)
			return false;

		// A text belongs to exactly one node; removing it through another node is refused.
		if (_instancedTextGroup != instancedTextNode)
			throw new Exception("Cannot remove InstancedText because it was added to another InstancedTextNode");

		_instancedTextGroup = null;

		return true;
	}

	private void CheckIfNotRemoved()
	{
		if (_instancedTextGroup == null)
			throw new InvalidOperationException("Cannot change a InstancedText because it was removed from InstancedTextNode");
	}
}
