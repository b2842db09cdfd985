/*
 * Builds the whole window in code: three toolkit visuals and a group of lights are added to a WPF
 * Viewport3D, and DXViewportView renders that viewport. The view sits in a white Border, which is
 * also the element the mouse controller takes its events from. The camera is tied to the viewport
 * through TargetViewport3D, and the controller is tied to the camera through TargetCamera. The
 * camera and the controller go into the same Grid as the view, and the DXViewportView is disposed
 * when the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Cameras;
using Elvozo.Common.Cameras;
using Elvozo.Controls;
using Elvozo.DirectX.Controls;
using Elvozo.Visuals;

namespace Elvozo.Example
{
    /// <summary>
    /// A window that shows a few toolkit visuals (two boxes and a sphere) in a WPF Viewport3D rendered by DirectX 11 through DXViewportView.
    /// The TargetPositionCamera is rotated with the left mouse button and moved with the right mouse button (MouseCameraController).
    /// </summary>
    public class MainWindow : Window
    {
        public MainWindow()
        {
            Title = "Elvozo example: toolkit visuals rendered with DirectX";
            Width = 900;
            Height = 650;

            var viewport3D = new Viewport3D();

            viewport3D.Children.Add(new BoxVisual3D
            {
                CenterPosition = new Point3D(-60, 20, 0),
                Size = new Size3D(60, 40, 60),
                Material = new DiffuseMaterial(Brushes.Orange)
            });

            viewport3D.Children.Add(new SphereVisual3D
            {
                CenterPosition = new Point3D(60, 30, 0),
                Radius = 30,
                Material = new DiffuseMaterial(Brushes.SkyBlue)
            });

            // The gray slab is 10 units thick and centered at y -5, so it spans y -10 to 0 and its
            // top is at y 0. The orange box (y 0 to 40) and the sphere (center y 30, radius 30)
            // both rest on it.
            viewport3D.Children.Add(new BoxVisual3D
            {
                CenterPosition = new Point3D(0, -5, 0),
                Size = new Size3D(240, 10, 160),
                Material = new DiffuseMaterial(Brushes.LightGray)
            });

            // The ambient light lights the faces that the directional light does not reach; the
            // directional light's vector has a negative Y, so it points downward.
            var lights = new Model3DGroup();
            lights.Children.Add(new AmbientLight(Color.FromRgb(60, 60, 60)));
            lights.Children.Add(new DirectionalLight(Colors.White, new Vector3D(-0.5, -1, -0.7)));
            viewport3D.Children.Add(new ModelVisual3D { Content = lights });

            var dxViewportView = new DXViewportView { Viewport3D = viewport3D };

            // This Border is passed below as the controller's EventsSourceElement, so mouse input
            // over the view drives the camera.
            var viewBorder = new Border { Background = Brushes.White, Child = dxViewportView };

            // The camera turns around TargetPosition: Heading and Attitude set its angles, and
            // Distance sets how far it stays from the target.
            var camera = new TargetPositionCamera
            {
                TargetViewport3D = viewport3D,
                TargetPosition = new Point3D(0, 10, 0),
                Heading = 30,
                Attitude = -25,
                Distance = 420,
                ShowCameraLight = ShowCameraLightType.Auto
            };

            var mouseCameraController = new MouseCameraController
            {
                TargetCamera = camera,
                EventsSourceElement = viewBorder
            };

            var rootGrid = new Grid();
            rootGrid.Children.Add(viewBorder);
            // The camera and the controller are placed in the window's element tree beside the
            // view.
            rootGrid.Children.Add(camera);
            rootGrid.Children.Add(mouseCameraController);

            Content = rootGrid;

            // Disposing on Closed releases what the DXViewportView holds once the window is gone.
            Closed += (sender, args) => dxViewportView.Dispose();
        }
    }
}
