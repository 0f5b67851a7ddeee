using System;

namespace PrisaRo.Dependencies
{
    /// <summary>
    /// The action runs only after permission is granted and may arrive off the main thread, so any
    /// UI work inside it must be dispatched back.
    /// </summary>
    public interface IPermissionChecker
    {
        /// <summary>
        /// Page which shows pictures needs access to the gallery. Ask for permission.
        /// </summary>
        /// <param name="permissionGrantedAction">Action to call when permission is there. Is possibly called in other thread!!</param>
        void CheckGalleryPermission(Action permissionGrantedAction);

        /// <summary>
        /// Page which shows pictures needs access to the camera. Ask for permission.
        /// </summary>
        /// <param name="permissionGrantedAction">Action to call when permission is there. Is possibly called in other thread!!</param>
        void CheckCameraPermission(Action permissionGrantedAction);
    }
}
