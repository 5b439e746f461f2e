// Stand-in for Xamarin.Essentials Permissions: the camera permission, answered by the device
// stand-in (DeviceStandIn.CameraPermission; a user who grants it by default).
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted }

    public static class Permissions
    {
        public abstract class BasePermission { }

        public class Camera : BasePermission { }

        public static Task<PermissionStatus> RequestAsync<T>() where T : BasePermission, new()
        {
            return Task.FromResult(DeviceStandIn.CameraPermission);
        }
    }
}
