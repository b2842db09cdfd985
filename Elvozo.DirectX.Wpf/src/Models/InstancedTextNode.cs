using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Elvozo.DirectX.Effects;
using Elvozo.DirectX.Materials;
using DXGI = SharpDX.DXGI;
using SharpDX;
using SharpDX.Direct3D11;
using Rectangle = System.Windows.Shapes.Rectangle;
using FontFamily = System.Windows.Media.FontFamily;
using Color = System.Windows.Media.Color;
using Buffer = SharpDX.Direct3D11.Buffer;


namespace Elvozo.DirectX.Models
{
    /// <summary>
    /// InstancedTextNode is a scene node that allows for rendering large numbers of text.
    /// 
    /// Use the <see cref="AddText(string,System.Windows.Media.Color,System.Windows.Media.Media3D.Point3D,double,bool)"/> method to add text.
    /// 
    /// <para>
    /// Note that after adding text, you have to call <see cref="SceneNode.NotifySceneNodeChange"/> to update rendering of the InstancedTextNode with added text.
    /// </para>
    /// </summary>
    /// 
    /// <example>
    /// The following samples shows how to create InstancedTextNode for the "Arial" font family:
    /// <code>
    /// m_textNode = new InstancedTextNode(new FontFamily("Arial"), FontWeights.Normal, fontBitmapSize: 128);
    /// m_textNode.SetTextDirection(new Vector3D(1, 0, 0), new Vector3D(0, 1, 0));
    /// 
    /// m_textNode.AddText("Hello world!", Colors.White, new Point3D(0, 0, 0), size, hasBackSide: false);
    /// m_textNode.NotifySceneNodeChange(); // After using AddText we need to call NotifySceneNodeChange
    /// 
    /// m_dxScene.Items.Add(m_textNode);
    /// </code>
    /// </example>
    public class InstancedTextNode : ObjectNode
    {
        /// <summary>
        /// Text that is not visible is stored with this fully transparent color instead of being
        /// left out, so its instance slots stay reserved.
        /// </summary>
        private static readonly Color BackgroundColor = Color.FromArgb(0, 0, 0, 0);

        // Size of one InstanceData in bytes: Matrix (64 bytes) + Color4 (16 bytes)
        private const int InstanceDataStride = 80;
        
        private List<InstancedText> m_textsList;

        private Dictionary<char, int> m_charToCharInfoDictionary; // maps character to index in m_charInfosList

        private List<CharInfo> m_charInfosList; // Contains information about characters


        private List<int> m_instanceDataIndexesList;
        private List<int> m_charPositionIndexesList;

        private InstanceData[] m_instanceDataArray; // instance data for a single character

        private int m_maximumNumberOfInstances;

        private MeshBase m_meshBase;
        private Effect m_effect;

        private bool m_needsUpdate;

        // RenderTargetBitmap for characters that fit into a square bitmap (FontBitmapSize x FontBitmapSize)
        // we can use square texture - because only 'X' and 'Y' dir is used (Z dir is not used because we do not have extruded labels)
        private RenderTargetBitmap m_renderTargetBitmapForScale1;
        // RenderTargetBitmap for characters that are wider than the line height
        private RenderTargetBitmap m_renderTargetBitmap; 

        private Rectangle m_invisibleRectangle;
        private TextBlock m_invisibleTextBlock;

        private double m_charHeight;
        private double m_charWidth;

        // True when instance data buffer is Dynamic, false when it is Immutable
        private bool m_useDynamicInstanceBuffer;

        private Vector3D m_transformedTextDirX;
        private Vector3D m_transformedTextDirY;
        private Vector3D m_transformedTextDirZ;

        /// <summary>
        /// Font size used to render bitmap used for texturing the character.
        /// </summary>
        public readonly int FontBitmapSize;

        /// <summary>
        /// FontFamily used to create the text
        /// </summary>
        public FontFamily FontFamily { get { return m_invisibleTextBlock.FontFamily; } }

        /// <summary>
        /// FontWeight used to create the text
        /// </summary>
        public FontWeight FontWeight { get { return m_invisibleTextBlock.FontWeight; } }

        /// <summary>
        /// Gets or sets the threshold for alpha clip.
        /// </summary>
        /// <remarks>
        /// Target-dependent range is [0..1].
        /// </remarks>
        public float AlphaClipThreshold
        {
            get { return m_alphaClipThreshold; }
            set
            {
                // A new threshold is also pushed to materials that already exist, because each
                // material keeps its own copy of the value.
                if (m_alphaClipThreshold == value)
                    return;
                
                m_alphaClipThreshold = value;

                if (m_charInfosList != null)
                {
                    for (int i = 0; i < m_charInfosList.Count; i++)
                    {
                        var material = m_charInfosList[i].Material;
                        if (material != null)
                            material.AlphaClipThreshold = value;
                    }
                }
            }
        }

        private float m_alphaClipThreshold;

        /// <summary>
        /// Gets the number of characters in this InstancedTextNode.
        /// </summary>
        public int CharactersCount
        {
            get
            {
                if (m_charInfosList == null)
                    return 0;

                // The count includes freed slots waiting for reuse, so it can exceed the
                // characters actually shown.
                return m_charInfosList.Sum(charInfo => charInfo.InstanceDataList.Count);
            }
        }


        /// <summary>
        /// Initializes a new <see cref="InstancedTextNode"/> instance.
        /// </summary>
        public InstancedTextNode(FontFamily fontFamily, FontWeight fontWeight, int fontBitmapSize = 128, bool useDynamicInstanceBuffer = false, string name = null)
            : base(name)
        {
            if (fontFamily == null)
                throw new ArgumentNullException("fontFamily");

            if (fontBitmapSize <= 0)
                throw new ArgumentOutOfRangeException("fontBitmapSize");

            FontBitmapSize = fontBitmapSize;
            m_useDynamicInstanceBuffer = useDynamicInstanceBuffer;

            m_alphaClipThreshold = 0.15f;

            m_transformedTextDirX = new Vector3D(1, 0, 0);
            m_transformedTextDirY = new Vector3D(0, 1, 0);
            m_transformedTextDirZ = new Vector3D(0, 0, 1);

            m_textsList = new List<InstancedText>();

            m_charInfosList = new List<CharInfo>();

            m_charToCharInfoDictionary = new Dictionary<char, int>();

            m_charPositionIndexesList = new List<int>();
            m_instanceDataIndexesList = new List<int>();
            
            Bounds = new Bounds(); // Set to empty box

            // FontSize 1 makes every measured width and height a fraction of one em. The size
            // passed to AddText then scales them, and FontBitmapSize only sets pixel resolution.
            m_invisibleTextBlock = new TextBlock()
            {
                FontFamily = fontFamily,
                FontWeight = fontWeight,
                FontSize = 1, // only set FontSize to 1 and not fontBitmapSize
                Foreground = Brushes.White,
                Background = Brushes.Transparent,
                Text = " " // default text, needs to be set so that we get the line height
            };


            // m_charHeight becomes the line height and m_charWidth the space width at FontSize 1.
            // Tabs, spaces and bitmap scaling in this class depend on them.
            m_invisibleTextBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            m_charHeight = m_invisibleTextBlock.DesiredSize.Height;
            m_charWidth = m_invisibleTextBlock.DesiredSize.Width;

            var invBrush = new VisualBrush(m_invisibleTextBlock);
            invBrush.ViewboxUnits = BrushMappingMode.Absolute; // we need this so that we can use viewbox to align the viewport (coordinates in pixels)
            // The viewbox is square and one line high, so the glyph fills the square bitmap at the
            // same scale for every character.
            invBrush.Viewbox = new Rect(0, 0, m_charHeight, m_charHeight); // we can use square texture - because only 'X' and 'Y' dir is used (Z dir is not used because we do not have extruded labels)
            invBrush.Stretch = Stretch.Uniform;  // can use Uniform because we are using square surface

            m_invisibleRectangle = new Rectangle()
            {
                Fill = invBrush
            };
        }

        public void SetTextDirection(Vector3D textDirection, Vector3D upDirection)
        {
            // The axes are normalized so that the size given to AddText alone sets the glyph
            // scale.
            textDirection.Normalize();
            upDirection.Normalize();

            m_transformedTextDirX = textDirection;
            m_transformedTextDirY = upDirection;
            // The Z axis is derived from the other two, so the quad normal always follows the text
            // and up directions.
            m_transformedTextDirZ = Vector3D.CrossProduct(textDirection, upDirection);
        }

        public InstancedText AddText(string text, Color color, Point3D position, double size, bool hasBackSide)
        {
            // WPF matrices use row vectors: the first three rows are the scaled X, Y and Z text
            // axes, and the last row is the translation. With size 10 a glyph 0.6 wide spans 6
            // units along the text direction.
            return AddText(text, color,
                           new Matrix3D(m_transformedTextDirX.X * size, m_transformedTextDirX.Y * size, m_transformedTextDirX.Z * size, 0,
                                        m_transformedTextDirY.X * size, m_transformedTextDirY.Y * size, m_transformedTextDirY.Z * size, 0,
                                        m_transformedTextDirZ.X * size, m_transformedTextDirZ.Y * size, m_transformedTextDirZ.Z * size, 0,
                                        position.X, position.Y, position.Z, 1),
                           hasBackSide);
        }


        /// <summary>
        /// Adds text that is positioned with the specified world matrix and returns the InstancedText object for the added text.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Note that after adding text, you have to call <see cref="SceneNode.NotifySceneNodeChange"/> to update rendering of the InstancedTextNode with the added text.
        /// </para>
        /// </remarks>
        /// <param name="text">Text to be displayed</param>
        /// <param name="worldMatrix">Matrix that transforms the text block to the wanted position.</param>
        /// <param name="color">color of the text</param>
        /// <param name="hasBackSide">True when text needs to be rendered showed when viewing it from the back side.</param>
        public InstancedText AddText(string text, Color color, Matrix3D worldMatrix, bool hasBackSide)
        {
            // After Dispose the lists are null and the text could not be stored.
            if (IsDisposed)
                throw new DXEngineException("Cannot call AddText on disposed InstancedTextNode");

            // Empty text allocates nothing, so callers must handle a null result.
            if (string.IsNullOrEmpty(text))
                return null;

            var instancedText = new InstancedText(this, text, color, worldMatrix, hasBackSide);
            
            SetText(instancedText, text); // Set text adds data to m_charInfosList

            m_textsList.Add(instancedText);

            // Parents are told so they recompute their bounds, since the new text can extend this
            // node's bounds.
            NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged); // bounds changed

            NotifySceneNodeChange(SceneNodeDirtyFlags.BoundsChanged | SceneNodeDirtyFlags.RenderingPrimitiveDirty);

            // GPU buffers are rebuilt in Update and not here, so many AddText calls cost only one
            // upload.
            m_needsUpdate = true; // m_instanceDataArray needs to be filled again

            return instancedText;
        }

        public void RemoveText(InstancedText instancedText)
        {
            if (instancedText == null)
                return;

            // Remove detaches the text from this node; it throws for a text of another node (whose
            // indexes point into that node's lists) and returns false for a removed text.
            if (!instancedText.Remove(this))
                return;

            RemoveCharacters(instancedText);
            m_textsList.Remove(instancedText);
        }

        /// <summary>
        /// Removes all instanced data from m_charInfosList.
        /// </summary>
        private void RemoveCharacters(InstancedText instancedText)
        {
            int[] charInfosIndexes, instanceDataIndexes;
            instancedText.GetIndexes(out charInfosIndexes, out instanceDataIndexes);
            
            NotifySceneNodeChange(SceneNodeDirtyFlags.RenderingPrimitiveDirty);

            // The freed slots are written to the GPU on the next Update.
            m_needsUpdate = true;


            if (charInfosIndexes == null)
                return;
            
            // Pushing in reverse means the next Pop returns the text's first freed slot first. For
            // freed slots 3, 5, 7 the stack is filled 7, 5, 3, so a new text reuses 3, then 5,
            // then 7.
            for (int i = charInfosIndexes.Length - 1; i >= 0; i--)  // Walk the array backwards since we are possibly popping new "empty" InstanceData-slots back onto the stack.
            {
                int charInfoIndex  = charInfosIndexes[i];
                int instanceDataIndex = instanceDataIndexes[i];

                var charInfo = m_charInfosList[charInfoIndex];

                // Initialize stack the first time an instance data is removed
                Stack<int> freeIndexesStack = charInfo.FreeIndexesStack;
                if (freeIndexesStack == null)
                {
                    freeIndexesStack = new Stack<int>();
                    charInfo.FreeIndexesStack = freeIndexesStack;
                }

                // Push instance data we've just discarded onto the stack
                freeIndexesStack.Push(instanceDataIndex);

                // Set instance data to invisible
                charInfo.InstanceDataList[instanceDataIndex] = new InstanceData(new Color4(0, 0, 0, 0));
                charInfo.IsDirty = true;
            }

            // Clearing the indexes makes a second RemoveCharacters call on the same text return at
            // the null check without freeing its slots twice.
            instancedText.SetIndexes(null, null, Rect3D.Empty);
        }

        /// <summary>
        /// Updates CharInfo in <see cref="m_charInfosList"/> so that the text is the same as text in parameter
        /// </summary>
        internal void SetText(InstancedText instancedText, string newText)
        {
            // Remove all old characters
            RemoveCharacters(instancedText);

            if (string.IsNullOrEmpty(newText))
                return;

            // The scratch lists are reused across calls to avoid allocating on every text.
            m_charPositionIndexesList.Clear();
            m_instanceDataIndexesList.Clear();

            var currentPosition = new Point3D(0, 0, 0); // start at 0,0,0
            var currentLineStartPosition = new Point3D(0, 0, 0); // start at 0,0,0

            var textDirX = new Vector3D(1, 0, 0); // default text direction - along X axis;
            var textDirY = new Vector3D(0, 1, 0);
            
            var textBounds = Rect3D.Empty; // aggregate bounds of all characters of the text;

            // The world matrix is read once because each read of the property may compute it
            // again.
            var worldMatrix = instancedText.WorldMatrix; // cache WorldMatrix calculation

            for (var j = 0; j < newText.Length; j++)
            {
                var characterToInsert = newText[j];

                switch (characterToInsert)
                {
                    case (char)0x0009: // Tabulator
                        // A tab advances by four space widths; m_charWidth is the measured width
                        // of " " at FontSize 1.
                        currentPosition = currentPosition + 4 * m_charWidth * textDirX;
                        continue;

                    case (char)0x000A: // New line
                        // The line moves down one unit against textDirY. With FontSize 1 a unit is
                        // about one line height. X returns to the start of the current line.
                        currentPosition = currentLineStartPosition - textDirY; // textDirY is negative down direction, so we have to subtract it 
                        currentLineStartPosition = currentPosition;
                        continue;

                    case (char)0x0020: // Space
                        currentPosition = currentPosition + m_charWidth * textDirX;
                        continue;
                }

                // Other control characters are dropped without moving the position.
                if (characterToInsert < ' ') // skip other control characters
                    continue;

                CharInfo charInfo;

                int charIndex;
                if (!m_charToCharInfoDictionary.TryGetValue(characterToInsert, out charIndex))
                {
                    // Get text and measure the character width with included side bearings
                    m_invisibleTextBlock.Text = characterToInsert.ToString();
                    // The width is measured with side bearings at FontSize 1 and is later used as
                    // the advance to the next glyph.
                    m_invisibleTextBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    var charWidth = m_invisibleTextBlock.DesiredSize.Width;

                    charIndex = m_charInfosList.Count;
                    charInfo = new CharInfo(charIndex, characterToInsert, charWidth);

                    // Without a scene there is no device yet, so the texture is created later in
                    // Update.
                    if (ParentDXScene != null) // render text if scene is already set
                        charInfo.BitmapTexture = RenderTextBlock(m_invisibleTextBlock);

                    m_charInfosList.Add(charInfo);
                    m_charToCharInfoDictionary.Add(characterToInsert, charIndex);
                }
                else
                {
                    charInfo = m_charInfosList[charIndex];
                }

                // Calculate the position of the current letter in the string. This is done by adding the letter offset
                // to the line position and then applying the world matrix transformation.
                var currentTransformedPosition = worldMatrix.Transform(currentPosition);

                // Calculate the world matrix for the current letter in the string
                Matrix3D currentCharWorld;

                // Rotation and scale rows are taken from the text's world matrix, and only the
                // translation is replaced by the transformed origin of this character. Every glyph
                // therefore keeps the orientation and size of the whole text.
                currentCharWorld = new Matrix3D(
                    worldMatrix.M11, worldMatrix.M12, worldMatrix.M13, worldMatrix.M14,
                    worldMatrix.M21, worldMatrix.M22, worldMatrix.M23, worldMatrix.M24,
                    worldMatrix.M31, worldMatrix.M32, worldMatrix.M33, worldMatrix.M34,
                    currentTransformedPosition.X, currentTransformedPosition.Y, currentTransformedPosition.Z, worldMatrix.M44);


                // Create the instance data object and offset it by the appropriate amount
                var instanceData = new InstanceData(currentCharWorld.ToMatrix(), (instancedText.IsVisible ? instancedText.Color : BackgroundColor).ToColor4());

                // Add the instance data onto the list of characters to draw, push back
                // both the QuadInstanceData index and the m_instanceDataArray index for the instance
                // we just created since that index may be an index for a block of empty data.
                var instanceDataIndex = charInfo.InstanceDataList.Count;
                var instanceDataList = charInfo.InstanceDataList;

                if (charInfo.FreeIndexesStack != null && charInfo.FreeIndexesStack.Count > 0)
                {
                    // Reserved space on the stack, use that space instead of adding to the list
                    instanceDataIndex = charInfo.FreeIndexesStack.Pop();
                    instanceDataList[instanceDataIndex] = instanceData;

                    if (instancedText.HasBackSide && !charInfo.BackIndexesList.Contains(instanceDataIndex))
                        charInfo.BackIndexesList.Add(instanceDataIndex);
                }
                else
                {
                    instanceDataList.Add(instanceData);

                    if (instancedText.HasBackSide)
                        charInfo.BackIndexesList.Add(instanceDataIndex);
                }

                // A dirty character gets its instance buffer rebuilt in the next Update.
                charInfo.IsDirty = true;


                // m_instanceDataArray needs to be big enough for all instance data
                if (m_maximumNumberOfInstances < instanceDataIndex + 1)
                    m_maximumNumberOfInstances = instanceDataIndex + 1;

                // Cache instance indexes so that we can later use the instanced text position calculation without the need 
                // to parse the text String and without the need to get all the data from scene nodes.
                m_charPositionIndexesList.Add(charInfo.Index);
                m_instanceDataIndexesList.Add(instanceDataIndex);

                // Positions containing NaN still get an instance but are kept out of the bounds,
                // so one bad matrix cannot turn the node bounds into NaN.
                if (!double.IsNaN(currentTransformedPosition.X) && !double.IsNaN(currentTransformedPosition.Y) && !double.IsNaN(currentTransformedPosition.Z))
                {
                    // At start (when textBounds = empty) we will just use new Rect3D(position, empty_size)
                    textBounds.Union(currentTransformedPosition);

                    // For each letter we calculate the min and max points of the current section of the string.
                    // These points are set as the new minimum and maximum bounds where necessary
                    var neededLetterSpace = currentPosition + charInfo.Width * textDirX + m_charHeight * textDirY;
                    neededLetterSpace = worldMatrix.Transform(neededLetterSpace);

                    textBounds.Union(neededLetterSpace);
                }

                // Move the position (in parameter) to find the next character starting point
                currentPosition = currentPosition + charInfo.Width * textDirX;
                // Note that we do not increase currentLineStartPosition
            }

            // ToArray copies the indexes because the two lists are shared scratch buffers that the
            // next SetText call clears.
            instancedText.SetIndexes(m_charPositionIndexesList.ToArray(), m_instanceDataIndexesList.ToArray(), textBounds);
            
            // Add new text bounds to InstancedTextNode bounds
            if (!textBounds.IsEmpty)
            {
                // Node bounds only grow here. Removing or moving text does not shrink them.
                Bounds.Add(new Vector3((float)textBounds.X, (float)textBounds.Y, (float)textBounds.Z));
                Bounds.Add(new Vector3((float)(textBounds.X + textBounds.SizeX), (float)(textBounds.Y + textBounds.SizeY), (float)(textBounds.Z + textBounds.SizeZ)));
            }
        }

        protected virtual ShaderResourceView RenderTextBlock(TextBlock textBlockWithOneChar)
        {
            textBlockWithOneChar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            textBlockWithOneChar.Arrange(new Rect(0, 0, textBlockWithOneChar.DesiredSize.Width, textBlockWithOneChar.DesiredSize.Height));

            // Characters that are wider than the line height are rendered into a wider bitmap,
            // other characters are rendered into a square bitmap.
            RenderTargetBitmap renderTargetBitmap;
            // A glyph wider than the line height would be cut off by the square bitmap. It gets a
            // bitmap whose width keeps the aspect ratio.
            if (textBlockWithOneChar.DesiredSize.Width > m_charHeight)
            {
                // Example: FontBitmapSize 128, glyph width 1.5 and line height 1.2 give 128 * 1.5
                // / 1.2 = 160 pixels.
                var width = (int)(FontBitmapSize * textBlockWithOneChar.DesiredSize.Width / m_charHeight);
                // A larger bitmap is created only when the cached one is too narrow. Otherwise it
                // is cleared so the previous glyph does not show through.
                if (m_renderTargetBitmap == null || m_renderTargetBitmap.PixelWidth < width)
                    m_renderTargetBitmap = new RenderTargetBitmap(width, FontBitmapSize, 96d, 96d, PixelFormats.Pbgra32);
                else
                    m_renderTargetBitmap.Clear();

                renderTargetBitmap = m_renderTargetBitmap;
            }
            else
            {
                // The square bitmap is created once and cleared before each glyph is drawn.
                if (m_renderTargetBitmapForScale1 == null)
                    m_renderTargetBitmapForScale1 = new RenderTargetBitmap(FontBitmapSize, FontBitmapSize, 96d, 96d, PixelFormats.Pbgra32);
                else
                    m_renderTargetBitmapForScale1.Clear();

                renderTargetBitmap = m_renderTargetBitmapForScale1;
            }


            // Render a specified glyph into the bitmap
            m_invisibleRectangle.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
           
            if (textBlockWithOneChar.DesiredSize.Width > m_charHeight)
            {
                // The height scales down by the same ratio as the width grows. In the example
                // above it is 128 * 1.2 / 1.5 = 102.4 pixels.
                var height = FontBitmapSize * m_charHeight / textBlockWithOneChar.DesiredSize.Width;
                m_invisibleRectangle.Arrange(new Rect(0, 0, renderTargetBitmap.Width, height));
            }
            else
            {
                m_invisibleRectangle.Arrange(new Rect(0, 0, renderTargetBitmap.Width, renderTargetBitmap.Height));
            }
            
            // The rectangle is filled by a VisualBrush over m_invisibleTextBlock, so the text set
            // by the caller just before this call is what gets drawn.
            renderTargetBitmap.Render(m_invisibleRectangle);

            // This needs ParentDXScene; callers only reach it once the node is in a scene.
            return WpfMaterial.CreateTexture2D(ParentDXScene.DXDevice, renderTargetBitmap);
        }

        public override void Update()
        {
            if (!m_needsUpdate)
                return;

            // m_instanceDataArray needs to be prepared before we update all CharInfo
            // allocate enough InstanceData to cover all m_charPositions
            if (m_instanceDataArray == null || (m_instanceDataArray.Length < m_maximumNumberOfInstances))
                m_instanceDataArray = new InstanceData[m_maximumNumberOfInstances];

            foreach (var charInfo in m_charInfosList)
            {
                // If the bitmap of the current character is not yet defined, render it now
                if (charInfo.BitmapTexture == null)
                {
                    m_invisibleTextBlock.Text = charInfo.Character.ToString();
                    m_invisibleTextBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    
                    charInfo.BitmapTexture = RenderTextBlock(m_invisibleTextBlock);
                }

                // If info for character is dirty, it means that there were addition or subtraction of instances of that
                // character in m_charInfosList. In this case the instance buffers need to be updated.
                if (charInfo.IsDirty)
                {
                    // The list is copied into the shared array because the buffer upload takes an
                    // array. Entries past InstanceDataList.Count are stale and are excluded by
                    // passing the count.
                    charInfo.InstanceDataList.CopyTo(m_instanceDataArray);

                    // Here we are updating (if/when necessary) two buffers:
                    //  - instance buffer for front face instances of the character
                    //  - instance buffer for back face instances of the character (if there is at least one character with the same character that has the HasBackSide flag set)

                    // Update/create buffer for front face instance data
                    charInfo.UpdateInstanceBufferData(base.ParentDXScene.DXDevice, m_instanceDataArray, charInfo.InstanceDataList.Count, m_useDynamicInstanceBuffer, isBackFaceBuffer: false);

                    // Update/create buffer for back face instance data
                    int instanceCount = charInfo.BackIndexesList.Count;

                    // When every instance has a back side, the back face reuses the front buffer
                    // and no second buffer is uploaded.
                    if (instanceCount == charInfo.InstanceDataList.Count)
                    {
                        // We use all instances - so we do not need to resort the instances data
                        charInfo.BackFaceVertexBufferBinding = charInfo.InstanceWithCountVertexBufferBinding;
                    }
                    else if (instanceCount > 0)
                    {
                        // Sort back face instances 
                        for (int i = 0; i < instanceCount; i++)
                        {
                            int instanceDataIndex = charInfo.BackIndexesList[i];
                            m_instanceDataArray[i] = charInfo.InstanceDataList[instanceDataIndex];
                        }
                        
                        charInfo.UpdateInstanceBufferData(base.ParentDXScene.DXDevice, m_instanceDataArray, instanceCount, m_useDynamicInstanceBuffer, isBackFaceBuffer: true);
                    }
                    else // none of the text has BackSide
                    {
                        // An empty binding has a null Buffer, which makes CollectRenderableObjects
                        // skip the back-face object.
                        charInfo.BackFaceVertexBufferBinding = new VertexBufferBinding();
                    }
                }

                // The material is created once per character and captures BitmapTexture, so the
                // texture must already exist at this point.
                if (charInfo.Material == null)
                {
                    var charStandardMaterial = new StandardMaterial()
                    {
                        Effect = GetEffect(), // Assing Effect object
                        SpecularColor = Color3.Black,
                        SpecularPower = 0,

                        DiffuseTextures = new[] { charInfo.BitmapTexture },
                        SamplerStates = new[] { ParentDXScene.DXDevice.CommonStates.ClampSampler },

                        HasTransparency = true,
                        AlphaClipThreshold = m_alphaClipThreshold,
                        IsPreMultipliedAlphaColor = true, // the alpha value is already pre-multiplied
                        HasOnlyEmissiveColor = true,
                    };

                    charInfo.Material = charStandardMaterial;
                }
            }
            
            // The flag is cleared only after every character has a texture, buffers and a
            // material.
            m_needsUpdate = false;
            base.Update();
        }

        /// <summary>
        /// Renderables already queued keep their own IsVisible, so they have to follow the node's
        /// visibility here.
        /// </summary>
        protected override void OnIsVisibleChanged(bool newIsActuallyVisible)
        {
            // We need to update the faceRenderableObject and backFaceRenderableObject
            for (int i = 0; i < m_charInfosList.Count; i++)
            {
                var charInfo = m_charInfosList[i];

                if (charInfo.BackFaceRenderableObject != null)
                    charInfo.BackFaceRenderableObject.IsVisible = base.IsActuallyVisible;

                if (charInfo.FaceRenderableObject != null)
                    charInfo.FaceRenderableObject.IsVisible = base.IsActuallyVisible;
            }

            base.OnIsVisibleChanged(newIsActuallyVisible);
        }

        public override void CollectRenderableObjects()
        {
            // Hidden nodes add nothing to the rendering queues.
            if (!IsActuallyVisible)
                return;

            if (m_meshBase == null)
            {
                // One 1x1 quad mesh is shared by all characters
                m_meshBase = CreateTextMesh();
                m_meshBase.InitializeResources(ParentDXScene.DXDevice);
            }

            for (int i = 0; i < m_charInfosList.Count; i++)
            {
                var charInfo = m_charInfosList[i];

                RenderableInstancedObjectsPrimitive backFaceRenderingObject;
                // The back-face object is added only when a back buffer or shared binding exists.
                if (charInfo.BackFaceVertexBufferBinding.Buffer != null)
                {
                    backFaceRenderingObject = new RenderableInstancedObjectsPrimitive(
                            this, m_meshBase, charInfo.Material,
                            charInfo.BackFaceVertexBufferBinding, charInfo.BackIndexesList.Count, 0)
                        {
                            IsVisible = true,
                            IsBackFaceMaterial = true,
                            UseScreenSpaceScaling = false,
                            IsCastingShadow = false,
                            UseInstanceObjectColor = true, // using color from instance data
                            StartInstanceIndex = 0
                        };

                    // If we have CustomRenderingQueue, use it to add the renderable object otherwise use the DXScene's TransparentRenderingQueue
                    if (CustomRenderingQueue != null)
                        CustomRenderingQueue.Add(backFaceRenderingObject);
                    else
                        ParentDXScene.TransparentRenderingQueue.Add(backFaceRenderingObject);


                    charInfo.BackFaceRenderableObject = backFaceRenderingObject;
                }
                else
                {
                    backFaceRenderingObject = null;
                }

                // The instance count includes freed slots; they are drawn with transparent color
                // and add no visible pixels.
                var faceRenderableObject = new RenderableInstancedObjectsPrimitive(
                        this, m_meshBase, charInfo.Material,
                        charInfo.InstanceWithCountVertexBufferBinding, charInfo.InstanceDataList.Count, 0)
                    {
                        IsVisible = true,
                        IsBackFaceMaterial = false,
                        UseScreenSpaceScaling = false,
                        IsCastingShadow = false,
                        UseInstanceObjectColor = true, // using color from instance data
                        StartInstanceIndex = 0
                    };

                // If we have CustomRenderingQueue, use it to add the renderable object otherwise use the DXScene's TransparentRenderingQueue
                if (CustomRenderingQueue != null)
                    CustomRenderingQueue.Add(faceRenderableObject);
                else
                    ParentDXScene.TransparentRenderingQueue.Add(faceRenderableObject);


                charInfo.FaceRenderableObject = faceRenderableObject;
            }
        }

        /// <summary>
        /// The effect is looked up by name so all nodes on the same device share one instance, and
        /// it is registered on first use.
        /// </summary>
        private Effect GetEffect()
        {
            if (m_effect == null && ParentDXScene != null)
            {
                m_effect = ParentDXScene.DXDevice.EffectsManager.GetEffect("InstancedObjectsEffect");
                if (m_effect == null)
                {
                    m_effect = new InstancedObjectsEffect();
                    base.ParentDXScene.DXDevice.EffectsManager.RegisterEffect(m_effect);
                }
            }

            return m_effect;
        }

        /// <summary>
        /// The quad spans 0..1 in X and Y from the text origin, so the glyph grows to the right and
        /// up. V is flipped because bitmap rows run top to bottom.
        /// </summary>
        private static SimpleMesh<PositionNormalTexture> CreateTextMesh()
        {
            var verts = new[]
            {
                new PositionNormalTexture(new Vector3(0, 0, 0), new Vector3(0, 0, 1), new Vector2(0, 1)),
                new PositionNormalTexture(new Vector3(1, 0, 0), new Vector3(0, 0, 1), new Vector2(1, 1)),
                new PositionNormalTexture(new Vector3(1, 1, 0), new Vector3(0, 0, 1), new Vector2(1, 0)),
                new PositionNormalTexture(new Vector3(0, 1, 0), new Vector3(0, 0, 1), new Vector2(0, 0))
            };

            // There are two triangles with the same winding, so both face along +Z.
            var inds = new int[6] { 0, 1, 2, 0, 2, 3 };

            return new SimpleMesh<PositionNormalTexture>(verts, inds, InputLayoutType.PositionNormalTexture, "Quad1x1Mesh");
        }

        /// <summary>
        /// Method returns a string that contains texts count, characters count and number of instances for each distinct character
        /// </summary>
        /// <param name="orderByNumberOfInstances">when true the characters are ordered by their number of instances (descending)</param>
        /// <returns>report text</returns>
        public string GetReport(bool orderByNumberOfInstances = true)
        {
            var sb = new StringBuilder();

            sb.AppendFormat("InstancedTextNode report (FontFamily: '{0}'; FontWeight: {1}; FontBitmapSize: {2})\r\nTexts count: {3:#,##0}\r\nCharacters count: {4:#,##0}\r\n",
                            FontFamily, FontWeight, FontBitmapSize, m_textsList.Count, CharactersCount);
            
            IEnumerable<CharInfo> enumeratedCharInfos;

            if (orderByNumberOfInstances)
                enumeratedCharInfos = m_charInfosList.OrderByDescending(p => p.InstanceDataList.Count);
            else
                enumeratedCharInfos = m_charInfosList;
            
            foreach (var charInfo in enumeratedCharInfos)
            {
                sb.AppendFormat("'{0}': {1:#,##0} ", charInfo.Character, charInfo.InstanceDataList.Count);
                if (charInfo.BackIndexesList.Count == 0)
                {
                    sb.Append(" (no back face instance)");
                }
                else if (charInfo.BackIndexesList.Count == charInfo.InstanceDataList.Count)
                {
                    sb.Append(" (all instances with back face)");
                }
                else
                {
                    sb.AppendFormat(" ({0:#,##0} instances with back face)", charInfo.BackIndexesList.Count);
                }

                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Updates color of all text characters on text's indices to newText's color
        /// </summary>
        internal void UpdateCharsColor(InstancedText instancedText, ref Color newColor)
        {
            var newColor4 = newColor.ToColor4();

            int[] charInfosIndices, instanceDataIndices;
            instancedText.GetIndexes(out charInfosIndices, out instanceDataIndices);

            for (int i = 0; i < charInfosIndices.Length; i++)
            {
                var charInfo = m_charInfosList[charInfosIndices[i]];
                var instanceDataIndex = instanceDataIndices[i];

                // The instance is rebuilt with the same world matrix; only the color changes.
                charInfo.InstanceDataList[instanceDataIndex] = new InstanceData(charInfo.InstanceDataList[instanceDataIndex].World, newColor4);
                charInfo.IsDirty = true;
            }

            NotifySceneNodeChange(SceneNodeDirtyFlags.MaterialPropertiesChanged);
            m_needsUpdate = true;
        }

        /// <summary>
        /// Updates position of all characters on text's indices with newPositionOffset
        /// </summary>
        internal void UpdateCharsPositionOffset(InstancedText instancedText, ref Vector3D positionOffset)
        {
            var positionOffsetV3 = positionOffset.ToVector3();

            int[] charInfosIndices, instanceDataIndices;
            instancedText.GetIndexes(out charInfosIndices, out instanceDataIndices);

            for (int i = 0; i < charInfosIndices.Length; i++)
            {
                var charInfo = m_charInfosList[charInfosIndices[i]];
                var instanceDataIndex = instanceDataIndices[i];

                var instanceWorldMatrix = charInfo.InstanceDataList[instanceDataIndex].World;

                // M41 to M43 hold the translation, so this moves the glyph without changing
                // rotation or scale.
                instanceWorldMatrix.M41 += positionOffsetV3.X;
                instanceWorldMatrix.M42 += positionOffsetV3.Y;
                instanceWorldMatrix.M43 += positionOffsetV3.Z;

                charInfo.InstanceDataList[instanceDataIndex] = new InstanceData(instanceWorldMatrix, charInfo.InstanceDataList[instanceDataIndex].DiffuseColor);
                charInfo.IsDirty = true;
            }

            // Bounds are not updated for the offset here.
            NotifySceneNodeChange(SceneNodeDirtyFlags.MaterialPropertiesChanged);

            m_needsUpdate = true;
        }

        protected override void Dispose(bool disposing)
        {
            // Dispose array of CharInfo
            if (m_charInfosList != null)
            {
                for (int i = 0; i < m_charInfosList.Count; i++)
                    m_charInfosList[i].Dispose();

                // With the list set to null, later calls such as AddText fail, which is why
                // AddText checks IsDisposed.
                m_charInfosList = null;
            }

            if (m_meshBase != null)
            {
                m_meshBase.Dispose();
                m_meshBase = null;
            }

            if (m_effect != null)
            {
                m_effect.Dispose();
                m_effect = null;
            }

            m_textsList = null;
            m_charToCharInfoDictionary = null;
            m_charPositionIndexesList = null;
            m_instanceDataIndexesList = null;

            if (m_renderTargetBitmapForScale1 != null)
            {
                // Clearing only erases the bitmap contents; the references are then released for
                // collection.
                m_renderTargetBitmapForScale1.Clear();
                m_renderTargetBitmapForScale1 = null;
            }

            if (m_renderTargetBitmap != null)
            {
                m_renderTargetBitmap.Clear();
                m_renderTargetBitmap = null;
            }

            base.Dispose(disposing);
        }

        private class CharInfo
        {
            // Index to m_charInfosList in InstancedTextNode
            public int Index;
            public char Character;
            public ShaderResourceView BitmapTexture;
            public double Width;

            public List<InstanceData> InstanceDataList; // Arraylist with instance data

            // When characters are added to the text, we try to reuse indices of those characters that were
            // recently deleted, if there were any. FreeIndexesStack is a stack of such "empty" indices 
            // (unused instance data - when we remove chars from text) of chars.
            public Stack<int> FreeIndexesStack;

            // BackIndexesList contains indexes of front face instances that also have a back face.
            // used only when adding/removing characters and not in render loop - so no need to prepare them as an array
            public List<int> BackIndexesList; 

            public bool IsDirty;

            public StandardMaterial Material;

            // Buffer with all instance data
            private Buffer m_backAndFrontInstanceBuffer;

            // Buffer with instance data of the instances with back face
            private Buffer m_backFaceInstanceBuffer;
            
            private bool m_isInstanceDataBufferDynamic;
            private int m_instanceArrayBufferSize;
            private int m_instanceArrayBackBufferSize;
            public VertexBufferBinding InstanceWithCountVertexBufferBinding; // this contains size and offset for the vertex data and contains also the number of instances - needed for rendering
            public VertexBufferBinding BackFaceVertexBufferBinding;


            public RenderableInstancedObjectsPrimitive FaceRenderableObject;
            public RenderableInstancedObjectsPrimitive BackFaceRenderableObject;

            public CharInfo(int index, char character, double width)
            {
                Index = index;
                Character = character;
                Width = width;

                InstanceDataList = new List<InstanceData>();
                InstanceWithCountVertexBufferBinding = new VertexBufferBinding();
                
                BackIndexesList = new List<int>();
                BackFaceVertexBufferBinding = new VertexBufferBinding();

                IsDirty = true;

                // A size of -1 guarantees that the first update creates a buffer instead of
                // mapping one.
                m_instanceArrayBufferSize = -1;
                m_instanceArrayBackBufferSize = -1;
            }

            /// <summary>
            /// Updates/recreates vertex buffer for this CharInfo instance.
            /// </summary>
            /// <param name="dxDevice">DXDevice used to create or update the buffer</param>
            /// <param name="instanceDataArray">Array with instance data</param>
            /// <param name="dataSize">Size of array.</param>
            /// <param name="useDynamicBuffers">Specifies whether buffer containing per instance data will be dynamic or immutable</param>
            /// <param name="isBackFaceBuffer">true to update the back face buffer, false to update the buffer with all instances</param>
            public void UpdateInstanceBufferData(DXDevice dxDevice, InstanceData[] instanceDataArray, int dataSize, bool useDynamicBuffers, bool isBackFaceBuffer)
            {
                var existingBuffer = isBackFaceBuffer ? m_backFaceInstanceBuffer : m_backAndFrontInstanceBuffer;
                int existingBufferSize = isBackFaceBuffer ? m_instanceArrayBackBufferSize : m_instanceArrayBufferSize;
                
                // Mapping is allowed only into an existing dynamic buffer that is big enough.
                // Immutable buffers cannot be written, so any other case recreates the buffer.
                if (existingBuffer != null &&                               // Buffer has been created
                    m_isInstanceDataBufferDynamic &&                        // Buffer is dynamic
                    instanceDataArray.Length <= existingBufferSize)         // Existing buffer is big enough to take all instanceData buffers
                {
                    DeviceContext dc = dxDevice.ImmediateContext;

                    DataStream dataStream;
                    // WriteDiscard replaces the whole contents, so all dataSize instances are
                    // written again, not just the changed ones.
                    dc.MapSubresource(existingBuffer, MapMode.WriteDiscard, MapFlags.None, out dataStream);
                    dataStream.WriteRange(instanceDataArray, 0, dataSize); // Only update up to dataSize
                    dc.UnmapSubresource(existingBuffer, 0);

                    IsDirty = false;

                    if (dxDevice.IsMeasuringMeshUpdateStatistics)
                    {
                        dxDevice.MeshUpdatesCount++;
                        dxDevice.MeshBytesUploaded += (InstanceDataStride * dataSize);
                    }

                    return;
                }


                if (existingBuffer != null)
                    existingBuffer.Dispose();

                // A character with no instances gets no buffer, and its binding then holds a null
                // Buffer.
                if (dataSize > 0)
                {
                    // The byte size is InstanceDataStride times dataSize: 10 instances need 800
                    // bytes.
                    existingBuffer = Buffer.Create(dxDevice.Device, BindFlags.VertexBuffer, instanceDataArray, InstanceDataStride * dataSize, // Only include from [0, instanceData_size]
                        useDynamicBuffers ? ResourceUsage.Dynamic : ResourceUsage.Immutable,
                        useDynamicBuffers ? CpuAccessFlags.Write : CpuAccessFlags.None,
                        ResourceOptionFlags.None, InstanceDataStride);

                    if (dxDevice.IsMeasuringMeshUpdateStatistics)
                    {
                        dxDevice.MeshUpdatesCount++;
                        dxDevice.MeshBytesUploaded += (InstanceDataStride * dataSize);
                    }
                }
                else
                {
                    existingBuffer = null;
                }


                if (isBackFaceBuffer)
                {
                    m_backFaceInstanceBuffer = existingBuffer;
                    m_instanceArrayBackBufferSize = dataSize;

                    BackFaceVertexBufferBinding = new VertexBufferBinding(existingBuffer, InstanceDataStride, 0);
                }
                else
                {
                    m_backAndFrontInstanceBuffer = existingBuffer;
                    m_instanceArrayBufferSize = dataSize;

                    InstanceWithCountVertexBufferBinding = new VertexBufferBinding(existingBuffer, InstanceDataStride, 0);
                }

                // This records the usage of the most recently created buffer; the map path above
                // checks it for both buffers.
                m_isInstanceDataBufferDynamic = useDynamicBuffers;
                IsDirty = false;
            }

            /// <summary>
            /// Clears up the index data buffers of this character, disposes related textures, disables SRV's.
            /// </summary>
            public void Dispose()
            {
                if (Material != null)
                {
                    Material.Dispose();
                    Material = null;
                }

                if (BitmapTexture != null)
                {
                    BitmapTexture.Dispose();
                    BitmapTexture = null;
                }

                if (m_backFaceInstanceBuffer != null)
                {
                    m_backFaceInstanceBuffer.Dispose();
                    m_backFaceInstanceBuffer = null;
                }

                if (m_backAndFrontInstanceBuffer != null)
                {
                    m_backAndFrontInstanceBuffer.Dispose();
                    m_backAndFrontInstanceBuffer = null;
                }

                // Renderables hold the disposed buffers, so the references are dropped here.
                FaceRenderableObject = null;
                BackFaceRenderableObject = null;

                InstanceWithCountVertexBufferBinding = new VertexBufferBinding();
                BackFaceVertexBufferBinding = new VertexBufferBinding();

                // Resetting the sizes makes a later update create new buffers.
                m_instanceArrayBufferSize = -1;
                m_instanceArrayBackBufferSize = -1;
            }
        }
    }
}
