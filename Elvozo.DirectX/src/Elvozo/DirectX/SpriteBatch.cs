using System;
using System.Collections.Generic;

using Elvozo.DirectX.Effects;
using DXGI = SharpDX.DXGI;
using D3D = SharpDX.Direct3D;
using D3D11 = SharpDX.Direct3D11;

namespace Elvozo.DirectX
{
    /// <summary>
    /// SpriteBatch can be used to present textures in front as a 2D image.
    /// <para>
    /// Each SpriteBatch belongs to some DXScene - use DXScene's CreateSpriteBatch method to create a SpriteBatch that belongs to a DXScene.
    /// You can then add this scene to the CustomObjects collection of the belonging DXScene.
    /// </para>
    /// <para>
    /// To render an image to the ouput, first call Begin method, then with a sequence of Draw calls enumerate all the images that use the same texture,
    /// and then call End method. Then repeat the process for other textures.
    /// </para>
    /// <para>
    /// The sample usage is:
    /// <code>
    /// var spriteBatch = dxScene.CreateSpriteBatch();
    /// dxScene.CustomObjects.Add(spriteBatch);
    /// 
    /// spriteBatch.Begin();
    /// spriteBatch.Draw(spriteTexture2);
    /// spriteBatch.End();
    /// 
    /// // Call RequestRender from WPF's CompositionTarget Rendering event to continuously render images
    /// dxView.RequestRender();
    /// </code>
    /// </para>
    /// </summary>
    public class SpriteBatch : DXSceneResource
    {
        /// <summary>
        /// CPU copy of the indices, six per quad; it only grows, and a longer array still serves
        /// fewer quads.
        /// </summary>
        private int[] _quadIndices;
        private bool _batchIsStarted;

        private SpriteEffect _spriteEffect;

        /// <summary>
        /// Sprites and state or transform changes in the order they were issued; Render replays
        /// them in that order.
        /// </summary>
        private List<object> _drawCallsData;
        private int _quadsCount; // the _drawCallsData can also contain items that are not quads, but only _quadsCount contains the real count of the quads

        private PositionTextureColor[] _quadVertices;
        private D3D11.Buffer _verticesBuffer;
        private D3D11.Buffer _indicesBuffer;

        private bool _shouldRecreateVertices;
        private bool _shouldRecreateIndices;

        private int _prevDrawCallsCount;
        /// <summary>
        /// Set by Draw when any sprite in the batch uses pixel positions.
        /// </summary>
        private bool _hasNonRelativeDestinationTextures;

        /// <summary>
        /// Viewport size used in the last vertex fill; Render compares it to detect a resize.
        /// </summary>
        private int _prevViewportWidth;
        private int _prevViewportHeight;


        private bool _useDeviceIndependentUnits;

        /// <summary>
        /// Gets the count of the sprites (the drawing actions from Draw method).
        /// </summary>
        public int SpritesCount { get { return _quadsCount; } }

        /// <summary>
        /// When this property is set to true, then the width and height values for the Draw methods are converted to match the current DpiScaleX and DpiScaleY.
        /// </summary>
        public bool UseDeviceIndependentUnits
        {
            get { return _useDeviceIndependentUnits; }
            set { _useDeviceIndependentUnits = value; }
        }


        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="SpriteBatch" /> class.
        /// </summary>
        /// <param name="parentDXScene">The parentdxscene.</param>
        /// <param name="name">The name.</param>
        /// <exception cref="System.ArgumentNullException">parentDXScene</exception>
        internal SpriteBatch(DXScene parentDXScene, string name = null)
            : this(parentDXScene, 32, name)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SpriteBatch" /> class.
        /// </summary>
        /// <param name="parentDXScene">The parentdxscene.</param>
        /// <param name="initialCapacity">The initialcapacity.</param>
        /// <param name="name">The name.</param>
        /// <exception cref="System.ArgumentNullException">parentDXScene</exception>
        internal SpriteBatch(DXScene parentDXScene, int initialCapacity, string name = null)
        {
            if (parentDXScene == null)
                throw new ArgumentNullException("parentDXScene");

            base.Name = name;
            InitializeResources(parentDXScene);

            // A non-positive capacity falls back to 32, the value the shorter constructor passes.
            if (initialCapacity <= 0)
                initialCapacity = 32;

            _drawCallsData = new List<object>(initialCapacity);
            _quadsCount = 0;
        }

        #endregion

        /// <summary>
        /// Finalizer
        /// </summary>
        ~SpriteBatch()
        {
            Dispose(false);
        }

        /// <summary>
        /// Begin method must be called before issuing Draw methods and after all the Draw calls must be ended witjh calling End method.
        /// </summary>
        /// <param name="blendState"></param>
        /// <param name="samplerState"></param>
        /// <param name="depthStencilState"></param>
        /// <param name="rasterizerState"></param>
        /// <param name="spriteEffect"></param>
        public void Begin(D3D11.BlendState blendState = null,
                          D3D11.SamplerState samplerState = null,
                          D3D11.DepthStencilState depthStencilState = null,
                          D3D11.RasterizerState rasterizerState = null,
                          SpriteEffect spriteEffect = null)
        {
            // With identity only the screen transform applies, so positions stay plain viewport
            // fractions.
            var identityMatrix = SharpDX.Matrix.Identity;
            Begin(ref identityMatrix, blendState, samplerState, depthStencilState, rasterizerState, spriteEffect);
        }

        /// <summary>
        /// Begin method must be called before issuing Draw methods and after all the Draw calls must be ended witjh calling End method.
        /// </summary>
        /// <param name="transformMatrix"></param>
        /// <param name="blendState"></param>
        /// <param name="samplerState"></param>
        /// <param name="depthStencilState"></param>
        /// <param name="rasterizerState"></param>
        /// <param name="spriteEffect"></param>
        public void Begin(ref SharpDX.Matrix transformMatrix,
                          D3D11.BlendState blendState = null,
                          D3D11.SamplerState samplerState = null,
                          D3D11.DepthStencilState depthStencilState = null,
                          D3D11.RasterizerState rasterizerState = null,
                          SpriteEffect spriteEffect = null)
        {
            _batchIsStarted = true;

            // The effect is swapped only when none is held or a different reference is given. A
            // caller's effect gets AddRef so the Dispose that later releases it balances the
            // reference taken here; passing null again disposes the held effect and fetches the
            // standard one once more.
            if (_spriteEffect == null || !ReferenceEquals(_spriteEffect, spriteEffect))
            {
                if (_spriteEffect != null)
                    _spriteEffect.Dispose();

                _spriteEffect = spriteEffect;

                if (_spriteEffect != null)
                    _spriteEffect.AddRef();
                else
                    _spriteEffect = parentDXScene.DXDevice.EffectsManager.GetStandardSpriteEffect();
            }

            _hasNonRelativeDestinationTextures = false;

            // This Begin replaces the sprite list, so vertices are always rebuilt on the next
            // render.
            _shouldRecreateVertices = true;
            // Taken before Clear so End can compare command counts and rebuild the index buffer
            // only when the count changed.
            _prevDrawCallsCount = _drawCallsData.Count;
            
            _drawCallsData.Clear();
            _quadsCount = 0;

            // Begin always queues this transform first, so the command list is never empty after
            // Begin and every sprite follows a transform.
            SetTransform(ref transformMatrix);

            // Null states are not queued, leaving the defaults that Render starts from.
            if (blendState != null)
                SetBlendState(blendState);

            if (samplerState != null)
                SetSamplerState(samplerState);

            if (depthStencilState != null)
                SetDepthStencilState(depthStencilState);

            if (rasterizerState != null)
                SetRasterizerState(rasterizerState);
        }

        /// <summary>
        /// End method is called after all the sprites were issued by Draw methods. The End method can then display the sprite - without this it will not be drawn.
        /// </summary>
        public void End()
        {
            // Counts include transform and state commands, so the index buffer is sized by command
            // count, which is never below the quad count.
            _shouldRecreateIndices = (_prevDrawCallsCount != _drawCallsData.Count);

            _batchIsStarted = false;

            if (parentDXScene != null)
                parentDXScene.NotifyChange(DXScene.ChangeNotifications.SpriteBatchChanged);
        }

        /// <summary>
        /// Draw method can be used to show the specified texture at the specified destination.
        /// Call this method between Begin and End calls.
        /// </summary>
        /// <param name="texture">ShaderResourceView with the texture</param>
        /// <param name="destinationRectangle">rectangle describing where the texture should be displayed</param>
        /// <param name="isDestinationRelative">When this parameter is false, then the destination rectangle defines the pixel position where the texture should be displayed.
        /// <para>When this parameter is true, then final position is calculated relative to the viewport size - 0.0 is position 0, and 1.0 is the full width of the viewport.</para>
        /// </param>
        public void Draw(D3D11.ShaderResourceView texture, SharpDX.RectangleF destinationRectangle, bool isDestinationRelative = false)
        {
            Draw(texture, destinationRectangle, isDestinationRelative, SharpDX.Color4.White);
        }

        /// <summary>
        /// Draw method can be used to show the specified texture at the specified destination.
        /// Call this method between Begin and End calls.
        /// </summary>
        /// <param name="texture">ShaderResourceView with the texture</param>
        /// <param name="destinationRectangle">rectangle describing where the texture should be displayed</param>
        /// <param name="color">Tints the rendered texture to the color (also the A parameter is used)</param>
        /// <param name="isDestinationRelative">When this parameter is false, then the destination rectangle defines the pixel position where the texture should be displayed.
        /// <para>When this parameter is true, then final position is calculated relative to the viewport size - 0.0 is position 0, and 1.0 is the full width of the viewport.</para>
        /// </param>
        public void Draw(D3D11.ShaderResourceView texture, SharpDX.RectangleF destinationRectangle, bool isDestinationRelative, SharpDX.Color4 color)
        {
            if (!_batchIsStarted)
                throw new DXEngineException("Draw call can be called only after the Begin call");

            _drawCallsData.Add(new SpriteCommand(texture, destinationRectangle, color, isDestinationRelative));

            _quadsCount++;

            _hasNonRelativeDestinationTextures |= !isDestinationRelative;
        }

        /// <summary>
        /// Draw method can be used to take a part of the texture that is set with the sourceRectangle and show it at the specified destination.
        /// Call this method between Begin and End calls.
        /// </summary>
        /// <param name="texture">ShaderResourceView with the texture</param>
        /// <param name="sourceRectangle">rectangle describing what part of the texture should be displayed.
        /// <para>0.0 is the left or top edge of the texture, and 1.0 is the right or bottom edge of the texture.</para></param>
        /// <param name="destinationRectangle">rectangle describing where the texture should be displayed</param>
        /// <param name="isDestinationRelative">
        /// When false, then the destination rectangle defines the pixel position where the texture should be displayed.
        /// <para>When this parameter is true, then the source rectangle defines the final position where the texture parts are displayed.
        /// 0.0 is position 0 and 1.0 is at the edge of the final texture.</para></param>
        /// <param name="color">Tints the rendered texture to the color (also the A parameter is used)</param>
        public void Draw(D3D11.ShaderResourceView texture, SharpDX.RectangleF sourceRectangle, SharpDX.RectangleF destinationRectangle, bool isDestinationRelative, SharpDX.Color4 color)
        {
            if (!_batchIsStarted)
                throw new DXEngineException("Draw call can be called only after the Begin call");

            _drawCallsData.Add(new SpriteCommand(texture, sourceRectangle, destinationRectangle, color, isDestinationRelative));

            _quadsCount++;

            _hasNonRelativeDestinationTextures |= !isDestinationRelative;
        }

        /// <summary>
        /// This method sets the transform matrix that is applied to all the Draw methods that are called after this call.
        /// </summary>
        /// <param name="transformMatrix">A Matrix that contains the matrix values that will be used when drawing the following sprites</param>
        public void SetTransform(ref SharpDX.Matrix transformMatrix)
        {
            // The user matrix is applied first, in viewport units where 1 is the full width or
            // height; the screen matrix then gives x' = 2x - 1 and y' = 1 - 2y, so (0,0) becomes
            // (-1,1) and (0.5,0.5) the center. A translation of 0.25 on x moves sprites a quarter
            // of the viewport.
            _drawCallsData.Add(new TransformCommand(transformMatrix * _screenTransformMatrix));
        }

        /// <summary>
        /// This method sets the transform matrix that is applied to all the Draw methods that are called after this call.
        /// </summary>
        /// <param name="transformMatrix">A Matrix that contains the matrix values that will be used when drawing the following sprites</param>
        public void SetTransform(SharpDX.Matrix transformMatrix)
        {
            _drawCallsData.Add(new TransformCommand(transformMatrix * _screenTransformMatrix));
        }


        /// <summary>
        /// State commands affect only the sprites drawn after them in the same batch; the next
        /// Begin clears them.
        /// </summary>
        public void SetBlendState(D3D11.BlendState blendState)
        {
            _drawCallsData.Add(new BlendStateCommand(blendState));
        }

        public void SetSamplerState(D3D11.SamplerState samplerState)
        {
            _drawCallsData.Add(new SamplerStateCommand(samplerState));
        }

        public void SetDepthStencilState(D3D11.DepthStencilState depthStencilState)
        {
            _drawCallsData.Add(new DepthStencilStateCommand(depthStencilState));
        }

        public void SetRasterizerState(D3D11.RasterizerState rasterizerState)
        {
            _drawCallsData.Add(new RasterizerStateCommand(rasterizerState));
        }


        // The 0,0 is left,top with positive direction: x to right and y to bottom.
        // This matrix transforms from these normalized viewport coordinates to the clip space coordinates.
        private static readonly SharpDX.Matrix _screenTransformMatrix = new SharpDX.Matrix
        (
             2.0f,  0.0f, 0.0f, 0.0f,
             0.0f, -2.0f, 0.0f, 0.0f,
             0.0f,  0.0f, 1.0f, 0.0f,
            -1.0f,  1.0f, 0.0f, 1.0f);

        internal void Render(RenderingContext renderingContext)
        {
            // Empty only when Begin was never called or after Dispose, since Begin always queues a
            // transform.
            if (_drawCallsData.Count == 0)
                return;

            // Rendering while a batch is still open throws.
            if (_batchIsStarted)
                throw new DXEngineException("End method on SpriteBatch was not called after calling Begin method.");

            var commonStates = this.parentDXScene.DXDevice.CommonStates; // assume commonStates is not null
            // Each render starts from these defaults: premultiplied alpha blend, clamp sampling,
            // no depth test and no culling. Queued state commands then change them in order, so a
            // state not set in Begin falls back to these.
            D3D11.BlendState currentBlendState = commonStates.PremultipliedAlphaBlend;
            D3D11.SamplerState currentSamplerState = commonStates.ClampSampler;
            D3D11.DepthStencilState currentDepthStencilState = commonStates.DepthNone;
            D3D11.RasterizerState currentRasterizerState = commonStates.CullNone;
            var currentTransform = SharpDX.Matrix.Identity;


            var spriteEffect = _spriteEffect;

            // Per-frame settings are applied only once per frame number for this effect.
            if (spriteEffect.LastUsedFrameNumber != renderingContext.FrameNumber)
                spriteEffect.ApplyPerFrameSettings(renderingContext);


            // The identity applied here is replaced by the transform that Begin always queues
            // first.
            spriteEffect.ApplyBatchTransform(isTransformMatrixIdentity: true, transformMatrix: ref currentTransform);
            spriteEffect.ApplyBatchStates(currentBlendState, currentSamplerState, currentDepthStencilState, currentRasterizerState);


            var context = renderingContext.DeviceContext;
            var contextStatesManager = renderingContext.ContextStatesManager;

            D3D11.ShaderResourceView currentTextureResourceView = null; // we set this to null only once - before the first draw call


            int drawCallDataCount = _drawCallsData.Count;

            var renderingStatistics = renderingContext.DXScene.Statistics;


            // Only sprites in pixel positions depend on the viewport size, so a resize forces a
            // vertex rebuild only when one of them exists.
            if (_hasNonRelativeDestinationTextures)
            {
                if (_prevViewportWidth != parentDXScene.Width || _prevViewportHeight != parentDXScene.Height)
                    _shouldRecreateVertices = true; // when viewport size has changed - we need to recreate vertices
            }

            if (_shouldRecreateVertices || _verticesBuffer == null)
                CreateVerticesBuffer(renderingContext);

            // The command count is passed, which is at least the number of quads.
            if (_shouldRecreateIndices || _indicesBuffer == null)
                CreateIndicesBuffer(drawCallDataCount);


            // With no quads the vertex buffer stays null and nothing is drawn.
            if (_verticesBuffer == null || _indicesBuffer == null) // when the buffers cannot be created, we do not have anything to do here
                return;

            
            // Set vertex buffer and input layout
            contextStatesManager.PrimitiveTopology = D3D.PrimitiveTopology.TriangleList;
            // Each vertex is read with the PositionTextureColor stride, starting at offset 0.
            contextStatesManager.SetVertexBuffer(0, _verticesBuffer, PositionTextureColor.SizeInBytes, 0);
            // R32_UInt matches the int indices, four bytes each.
            contextStatesManager.SetIndexBuffer(_indicesBuffer, DXGI.Format.R32_UInt, 0);

            int quadsRendered = 0;

            // Draw batched sprites
            for (int drawCallDataIndex = 0; drawCallDataIndex < drawCallDataCount; drawCallDataIndex++)
            {
                var drawData = _drawCallsData[drawCallDataIndex];

                var spriteCommand = drawData as SpriteCommand;
                if (spriteCommand != null)
                {
                    var newTextureResourceView = spriteCommand.Texture;

                    // A null texture only skips the draw call.
                    if (newTextureResourceView != null)
                    {
                        // The texture is bound only when it differs from the previous sprite's, so
                        // consecutive sprites with the same texture share one binding.
                        if (!ReferenceEquals(newTextureResourceView, currentTextureResourceView))
                        {
                            spriteEffect.ApplyTextureSetting(newTextureResourceView);

                            currentTextureResourceView = newTextureResourceView;
                        }


                        // Each quad owns six indices and four vertices in draw order, and the
                        // indices already hold absolute vertex numbers, so the base vertex stays
                        // 0: the third quad starts at index 12 and uses vertices 8 to 11.
                        context.DrawIndexed(6, quadsRendered * 6, 0);

                        if (renderingStatistics != null)
                            renderingStatistics.ReportDrawCall(6);
                    }

                    quadsRendered++; // vertices are created for every quad, also for quads without texture
                }
                else
                {
                    var transformCommand = drawData as TransformCommand;

                    if (transformCommand != null)
                    {
                        // The queued matrix replaces the current one instead of being combined
                        // with it; it already includes the screen transform.
                        spriteEffect.ApplyBatchTransform(isTransformMatrixIdentity: false, transformMatrix: ref transformCommand.Transform);
                    }
                    else
                    {
                        // Each state command changes one of the four tracked states and all four
                        // are applied again, so states queued earlier stay in effect until
                        // replaced.
                        var blendStateCommand = drawData as BlendStateCommand;
                        if (blendStateCommand != null)
                            currentBlendState = blendStateCommand.State;

                        var samplerStateCommand = drawData as SamplerStateCommand;
                        if (samplerStateCommand != null)
                            currentSamplerState = samplerStateCommand.State;

                        var depthStencilStateCommand = drawData as DepthStencilStateCommand;
                        if (depthStencilStateCommand != null)
                            currentDepthStencilState = depthStencilStateCommand.State;

                        var rasterizerStateCommand = drawData as RasterizerStateCommand;
                        if (rasterizerStateCommand != null)
                            currentRasterizerState = rasterizerStateCommand.State;

                        spriteEffect.ApplyBatchStates(currentBlendState, currentSamplerState, currentDepthStencilState, currentRasterizerState);
                    }
                }
            }
        }

        private void CreateVerticesBuffer(RenderingContext renderingContext)
        {
            // The array length before filling is compared with the needed vertex count: a
            // different count recreates the GPU buffer, the same count updates it in place.
            int prevVerticesCount = _quadVertices == null ? 0 : _quadVertices.Length;

            // Update vertices
            FillSpriteVertices();

            // In case we have no vertices, we do not need to do anything
            int verticesCount = _quadsCount * 4;

            if (_verticesBuffer == null || (prevVerticesCount != verticesCount))
            {
                if (_verticesBuffer != null)
                    _verticesBuffer.Dispose();

                // With zero quads no buffer is created, and Render then returns before drawing.
                if (verticesCount > 0)
                {
                    // Default usage without CPU access, so later contents go through
                    // UpdateSubresource.
                    _verticesBuffer = D3D11.Buffer.Create(parentDXScene.Device,
                                                          D3D11.BindFlags.VertexBuffer,
                                                          _quadVertices, // InitialData = vertices,
                                                          PositionTextureColor.SizeInBytes * verticesCount,
                                                          D3D11.ResourceUsage.Default,
                                                          D3D11.CpuAccessFlags.None,
                                                          D3D11.ResourceOptionFlags.None,
                                                          PositionTextureColor.SizeInBytes);
                }
                else
                {
                    _verticesBuffer = null;
                }
            }
            else
            {
                // The sizes match here because the array length equalled the needed count before
                // filling, and filling only grows a smaller array.
                renderingContext.DeviceContext.UpdateSubresource(_quadVertices, _verticesBuffer);
            }

            _shouldRecreateVertices = false;
        }

        private void FillSpriteVertices()
        {
            int viewportWidth  = parentDXScene.Width;
            int viewportHeight = parentDXScene.Height;

            // Pixel positions are converted into the normalized viewport coordinates (0 to 1);
            // the _screenTransformMatrix then transforms them into the clip space.
            float supersamplingFactor = parentDXScene.SupersamplingFactor;
            // Pixels become viewport fractions: with factor 1 and Width 800, pixel 400 maps to
            // 0.5; with factor 2 and Width 1600 it also maps to 0.5.
            float horizontalPixelTransform = supersamplingFactor / viewportWidth;
            float verticalPixelTransform   = supersamplingFactor / viewportHeight;

            if (UseDeviceIndependentUnits)
            {
                // Example: 100 units with DpiScaleX 1.5, factor 1 and Width 1200 give 100 * 1.5 /
                // 1200 = 0.125.
                horizontalPixelTransform *= parentDXScene.DpiScaleX;
                verticalPixelTransform   *= parentDXScene.DpiScaleY;
            }

            // Stored so Render can detect a viewport resize.
            _prevViewportWidth  = viewportWidth;
            _prevViewportHeight = viewportHeight;


            // Update vertices
            int drawCallDataCount = _drawCallsData.Count;


            // The array only grows; a smaller batch leaves unused vertices at its end.
            if (_quadVertices == null || _quadVertices.Length < _quadsCount * 4)
                _quadVertices = new PositionTextureColor[_quadsCount * 4];


            int quadVertexIndex = 0; // The index position of the vertex in quadVertices that is the first vertex of the current quad

            for (int i = 0; i < drawCallDataCount; i++)
            {
                var spriteCommand = _drawCallsData[i] as SpriteCommand;

                // Only sprites produce vertices, so vertex order follows sprite order, which
                // Render relies on when it counts quads.
                if (spriteCommand != null)
                {
                    // When texture position is relative, then we should not use the supersampling factor to scale the values. This is because the value range is normalzed for any viewport size.
                    // For example: normalized width of 0.1 - the final scale is 2.0f * width. When we would use supersampled width, we would also have to double the original width to get the same result.
                    // So for relative textures we use factor 1.0f.
                    float currentHorizontalPixelTransform = spriteCommand.IsDestinationRelative ? 1.0f : horizontalPixelTransform; 
                    float currentVerticalPixelTransform   = spriteCommand.IsDestinationRelative ? 1.0f : verticalPixelTransform;

                    var destinationRectangle = spriteCommand.DestinationRectangle;

                    // first texture coordinate
                    float left      = destinationRectangle.X * currentHorizontalPixelTransform;
                    float top       = destinationRectangle.Y * currentVerticalPixelTransform;

                    // second texture coordinate
                    float right     =  destinationRectangle.Width  * currentHorizontalPixelTransform        + left;
                    float bottom    =  destinationRectangle.Height * currentVerticalPixelTransform          + top;
                    
                    // source texture coordinates:  S----------->U(1)
                    //                              |
                    //                              |
                    //                              V
                    //                             V(1)

                    float sourceRectangleX      = spriteCommand.SourceRectangle.X;
                    float sourceRectangleY      = spriteCommand.SourceRectangle.Y;
                    // Source coordinates are texture fractions; the default source rectangle
                    // (0,0,1,1) covers the whole texture.
                    float sourcRectangleXtoP1   = sourceRectangleX + spriteCommand.SourceRectangle.Width;
                    float sourcRectangleYtoP1   = sourceRectangleY + spriteCommand.SourceRectangle.Height;

                    var spriteColor = spriteCommand.Color;

                    // Corners are stored top-left, bottom-left, bottom-right, top-right; the index
                    // pattern (0,1,2) and (0,2,3) depends on this order.
                    _quadVertices[quadVertexIndex]     = new PositionTextureColor(left , top   , 0.0f, sourceRectangleX, sourceRectangleY,    spriteColor);
                    _quadVertices[quadVertexIndex + 1] = new PositionTextureColor(left , bottom, 0.0f, sourceRectangleX, sourcRectangleYtoP1, spriteColor);
                    _quadVertices[quadVertexIndex + 2] = new PositionTextureColor(right, bottom, 0.0f, sourcRectangleXtoP1, sourcRectangleYtoP1, spriteColor);
                    _quadVertices[quadVertexIndex + 3] = new PositionTextureColor(right, top   , 0.0f, sourcRectangleXtoP1, sourceRectangleY,    spriteColor);

                    quadVertexIndex += 4;
                }
            } // for (int i = 0; i < drawCallDataCount; i++)
        }




        /// <summary>
        /// The buffer is recreated only when the index array had to grow; a smaller batch keeps the
        /// larger buffer and draws read only the indices they need.
        /// </summary>
        private void CreateIndicesBuffer(int quadsCount)
        {
            // When the sprites are recreated, we need to make sure that indicesBuffer is recreated too
            if (!EnsureIndicesCount(quadsCount))
                return;

            if (_indicesBuffer != null)
                _indicesBuffer.Dispose();

            int indicesCount = _quadIndices.Length;

            // The size is in bytes: four per index.
            _indicesBuffer = D3D11.Buffer.Create(parentDXScene.Device, D3D11.BindFlags.IndexBuffer, _quadIndices,
                                                 sizeInBytes:               indicesCount * sizeof(int), 
                                                 usage:                     D3D11.ResourceUsage.Default,
                                                 accessFlags:               D3D11.CpuAccessFlags.None,
                                                 optionFlags:               D3D11.ResourceOptionFlags.None,
                                                 structureByteStride:       sizeof(int));

            _shouldRecreateIndices = false;
        }

        private bool EnsureIndicesCount(int quadsCount)
        {
            // Try to use existing or last buffer
            int indicesCount = quadsCount * 6;

            if (_quadIndices != null && _quadIndices.Length >= indicesCount)
            {
                // Re-use the previous indices when possible
                return false; 
            }

            // Generate the indices
            var indices = new int[indicesCount];

            int previousIndicesCount;
            int previousQuadsVerticesCount;

            if (_quadIndices != null)
            {
                // Existing indices are kept and only the new quads are filled below.
                System.Array.Copy(_quadIndices, 0, indices, 0, _quadIndices.Length);

                previousIndicesCount = _quadIndices.Length;

                // Example: 12 previous indices cover 2 quads, so the next quad starts at vertex 8.
                previousQuadsVerticesCount = previousIndicesCount / 6 * 4;
            }
            else
            {
                previousIndicesCount = 0;
                previousQuadsVerticesCount = 0;
            }

            // Fill the remaining part
            for (int index = previousIndicesCount; index < indicesCount; index += 6)
            {
                indices[index + 0] = previousQuadsVerticesCount;                        // the first vertex index - ts: triangle start
                indices[index + 1] = previousQuadsVerticesCount + 1;                    // the second vertex index
                indices[index + 2] = previousQuadsVerticesCount + 2;                    // the third vertex index - te: triangle end
                indices[index + 3] = previousQuadsVerticesCount;                        // ts
                indices[index + 4] = previousQuadsVerticesCount + 2;                    // te
                indices[index + 5] = previousQuadsVerticesCount + 3;                    // the four vertex index

                previousQuadsVerticesCount += 4; // for every quad there are 4 vertices
            }

            _quadIndices = indices;

            return true;
        }



        protected override void Dispose(bool disposing)
        {
            _drawCallsData.Clear();

            if (_spriteEffect != null)
            {
                // Releases the effect reference held since Begin.
                _spriteEffect.Dispose();
                _spriteEffect = null;
            }

            _batchIsStarted = false;

            DisposeHelper.DisposeAndNullify(ref _verticesBuffer);
            DisposeHelper.DisposeAndNullify(ref _indicesBuffer);

            base.Dispose(disposing);
        }


        /// <summary>
        /// Command types are plain holders; Render tells them apart by type and applies them in
        /// queue order.
        /// </summary>
        private class TransformCommand
        {
            /// <summary>
            /// A field rather than a property so Render can pass it by ref to the effect.
            /// </summary>
            public SharpDX.Matrix Transform;

            public TransformCommand(SharpDX.Matrix transform)
            {
                Transform = transform;
            }
        }

        private class BlendStateCommand
        {
            public D3D11.BlendState State;

            public BlendStateCommand(D3D11.BlendState state)
            {
                State = state;
            }
        }

        private class SamplerStateCommand
        {
            public D3D11.SamplerState State;

            public SamplerStateCommand(D3D11.SamplerState state)
            {
                State = state;
            }
        }

        private class DepthStencilStateCommand
        {
            public D3D11.DepthStencilState State;

            public DepthStencilStateCommand(D3D11.DepthStencilState state)
            {
                State = state;
            }
        }

        private class RasterizerStateCommand
        {
            public D3D11.RasterizerState State;

            public RasterizerStateCommand(D3D11.RasterizerState state)
            {
                State = state;
            }
        }

        private class SpriteCommand
        {
            public D3D11.ShaderResourceView Texture;

            public SharpDX.RectangleF DestinationRectangle;

            public bool IsDestinationRelative;

            public SharpDX.RectangleF SourceRectangle;

            public SharpDX.Color4 Color;


            public SpriteCommand(D3D11.ShaderResourceView texture, SharpDX.RectangleF destinationRectangle, SharpDX.Color4 color, bool isDestinationRelative)
            {
                Texture = texture;
                DestinationRectangle = destinationRectangle;
                IsDestinationRelative = isDestinationRelative;
                Color = color;

                SourceRectangle = new SharpDX.RectangleF(0, 0, 1, 1);
            }


            public SpriteCommand(D3D11.ShaderResourceView texture, SharpDX.RectangleF sourceRectangle, SharpDX.RectangleF destinationRectangle, SharpDX.Color4 color, bool isDestinationRelative)
            {
                Texture = texture;
                DestinationRectangle = destinationRectangle;
                IsDestinationRelative = isDestinationRelative;
                Color = color;

                SourceRectangle = sourceRectangle;
            }
        }
    }
}
