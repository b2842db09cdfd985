// Stand-in: DXImage normally shows the DXScene's back buffer through a WPF D3DImage (a Direct3D 9Ex surface shared with the
// Direct3D 11 back buffer). The Direct3D 9 interop is not available here (no SharpDX.Direct3D9 package), so this DXImage copies
// each rendered frame from the DXScene's staging back buffer (BackBufferReady event) into a WriteableBitmap instead.
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Elvozo.DirectX.Controls
{
    /// <summary>
    /// DXImage shows the image rendered by a DXScene (DirectXImage presentation type).
    /// </summary>
    public class DXImage : Image, IDisposable
    {
        private DXScene _dxScene;
        private WriteableBitmap _writeableBitmap;

        private double _dpiScaleX = 1.0;
        private double _dpiScaleY = 1.0;

        /// <summary>Always false: frames are copied through the staging back buffer (see the note at the top of the file).</summary>
        public bool IsUsingD3DImage
        {
            get { return false; }
        }

        public bool IsDXSceneInitialized
        {
            get { return _dxScene != null; }
        }

        /// <summary>Action that is called when the image moves to a monitor of another graphics adapter.</summary>
        public Action DefaultSystemAdapterChangedAction { get; set; }

        public DXImage()
        {
            Stretch = Stretch.Fill;
        }

        public void SetDpiScale(double dpiScaleX, double dpiScaleY)
        {
            if (dpiScaleX > 0)
                _dpiScaleX = dpiScaleX;

            if (dpiScaleY > 0)
                _dpiScaleY = dpiScaleY;
        }

        /// <summary>
        /// Sets the size of the image; negative dpi scales keep the current values.
        /// </summary>
        public void InitializeImageSize(double width, double height, double dpiScaleX, double dpiScaleY)
        {
            SetDpiScale(dpiScaleX, dpiScaleY);

            if (width > 0)
                Width = width;

            if (height > 0)
                Height = height;
        }

        public void InitializeDXScene(DXScene dxScene)
        {
            if (ReferenceEquals(_dxScene, dxScene))
                return;

            if (_dxScene != null)
                _dxScene.BackBufferReady -= OnBackBufferReady;

            _dxScene = dxScene;

            if (_dxScene != null)
            {
                // The frames are copied from the CPU readable StagingBackBuffer (not shared with WPF)
                _dxScene.UseSharedWpfTexture = false;

                if (_dxScene.BackBuffer != null && _dxScene.StagingBackBuffer == null)
                    _dxScene.CreateAndUseStagingBuffer();

                _dxScene.BackBufferReady += OnBackBufferReady;
            }
        }

        /// <summary>
        /// Nothing to invalidate: each frame is written to the bitmap when it is ready.
        /// </summary>
        public void InvalidateD3DImage()
        {
        }

        private void OnBackBufferReady(object sender, BackBufferReadyEventArgs e)
        {
            if (!Dispatcher.CheckAccess() || e.Width <= 0 || e.Height <= 0 || e.Data.SlicePitch < 1)
                return;

            if (_writeableBitmap == null || _writeableBitmap.PixelWidth != e.Width || _writeableBitmap.PixelHeight != e.Height)
            {
                _writeableBitmap = new WriteableBitmap(e.Width, e.Height, 96.0 * _dpiScaleX, 96.0 * _dpiScaleY, PixelFormats.Pbgra32, null);
                Source = _writeableBitmap;
            }

            var rect = new System.Windows.Int32Rect(0, 0, e.Width, e.Height);

            _writeableBitmap.Lock();
            _writeableBitmap.WritePixels(rect, e.Data.DataPointer, e.Data.SlicePitch, e.Data.RowPitch);
            _writeableBitmap.AddDirtyRect(rect);
            _writeableBitmap.Unlock();
        }

        public void Dispose()
        {
            InitializeDXScene(null);
            Source = null;
            _writeableBitmap = null;
        }
    }
}
