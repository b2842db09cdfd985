/*
 * Declares six shared WPF routed commands for turning a camera left, right, up or down and moving
 * it forward or back; since a RoutedCommand holds no logic, raising one routes through the element
 * tree until a command binding handles it.
 */
using System.Windows.Input;

namespace Elvozo.Controls.Commands
{
    public class CameraControllerCommands
    {
        public static readonly RoutedCommand RotateLeftCommand;
        public static readonly RoutedCommand RotateRightCommand;
        public static readonly RoutedCommand RotateUpCommand;
        public static readonly RoutedCommand RotateDownCommand;

        public static readonly RoutedCommand MoveForwardCommand;
        public static readonly RoutedCommand MoveBackCommand;

        /// <summary>
        /// The static constructor runs before any field is first read, so the readonly commands are
        /// never observed null; each name matches its field.
        /// </summary>
        static CameraControllerCommands()
        {
            RotateLeftCommand = new RoutedCommand("RotateLeftCommand", typeof (CameraControllerCommands));
            RotateRightCommand = new RoutedCommand("RotateRightCommand", typeof (CameraControllerCommands));
            RotateUpCommand = new RoutedCommand("RotateUpCommand", typeof (CameraControllerCommands));
            RotateDownCommand = new RoutedCommand("RotateDownCommand", typeof (CameraControllerCommands));

            MoveForwardCommand = new RoutedCommand("MoveForwardCommand", typeof (CameraControllerCommands));
            MoveBackCommand = new RoutedCommand("MoveBackCommand", typeof (CameraControllerCommands));
        }
    }
}
