/*
 * Requests camera or gallery permissions at runtime and runs a caller's action only once every
 * requested permission is granted. CheckCameraPermission and CheckGalleryPermission store the
 * action, register this instance in MainActivity's PermissionChecker property, and start the
 * request with code 2 or 1. OnRequestPermissionsResult then takes the answer for that code. Below
 * API 33 (Tiramisu) the sets include external storage read and write; from API 33 they use
 * READ_MEDIA_IMAGES instead. If anything is denied, a German popup lists the denied permissions
 * and the action does not run.
 */
using AndroidX.Core.App;
using AndroidX.Core.Content;
using System.Collections.Generic;
using PrisaRo.Dependencies;

[assembly: Xamarin.Forms.Dependency(typeof(PrisaRo.Droid.PermissionChecker))]
namespace PrisaRo.Droid
{
    public class PermissionChecker : IPermissionChecker
    {
        /// <summary>
        /// Request codes link a request to its result. GetPermissionsToRequest returns an empty
        /// list for any other code.
        /// </summary>
        public readonly int GalleryPermissionRequestCode = 1;
        public readonly int CameraPermissionRequestCode = 2;

        /// <summary>
        /// Only one pending action is kept. A second check before the first answer replaces it, and
        /// the earlier answer then runs the later action.
        /// </summary>
        private System.Action PermissionGrantedAction { get; set; }

        private string[] GetPermissionsToRequest(int requestCode)
        {
            if (requestCode == CameraPermissionRequestCode)
            {
                return GetCameraPermissionsToRequest();
            }
            else if (requestCode == GalleryPermissionRequestCode)
            {
                return GetGalleryPermissionsToRequest();
            }
            else return new string[0];
        }

        private string[] GetCameraPermissionsToRequest()
        {
            if (Android.OS.Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.Tiramisu)
            {
                return new string[]
                {
                        Android.Manifest.Permission.Camera,
                        Android.Manifest.Permission.ReadExternalStorage,
                        Android.Manifest.Permission.WriteExternalStorage
                };
            }
            else
            {
                return new string[]
                {
                        Android.Manifest.Permission.Camera,
                        Android.Manifest.Permission.ReadMediaImages
                };
            }
        }

        private string[] GetGalleryPermissionsToRequest()
        {
            if (Android.OS.Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.Tiramisu)
            {
                return new string[]
                {
                        Android.Manifest.Permission.ReadExternalStorage,
                        Android.Manifest.Permission.WriteExternalStorage,
                };
            }
            else
            {
                return new string[]
                {
                        Android.Manifest.Permission.ReadMediaImages
                };
            }
        }

        private void CheckPermission(int requestCode, System.Action permissionGrantedAction)
        {
            PermissionGrantedAction = permissionGrantedAction;

            var activity = MainActivity.GetInstance();
            activity.PermissionChecker = this;

            // The request is asynchronous: the answer comes later through
            // OnRequestPermissionsResult, not as a result of this call.
            ActivityCompat.RequestPermissions(activity, GetPermissionsToRequest(requestCode), requestCode);
        }

        public void CheckCameraPermission(System.Action permissionGrantedAction)
        {
            CheckPermission(CameraPermissionRequestCode, permissionGrantedAction);
        }

        public void CheckGalleryPermission(System.Action permissionGrantedAction)
        {
            CheckPermission(GalleryPermissionRequestCode, permissionGrantedAction);
        }

        public void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            List<string> rejectedPermissions = new List<string>();
            string message = "";

            // permissions and grantResults are parallel arrays, read at the same index.
            for (int i = 0; i < grantResults.Length; ++i)
            {
                if (grantResults[i] == Android.Content.PM.Permission.Denied)
                {
                    rejectedPermissions.Add(permissions[i]);
                    switch(permissions[i])
                    {
                        case Android.Manifest.Permission.Camera:
                            message += "- Kamera";
                            break;
                        case Android.Manifest.Permission.ReadExternalStorage:
                            message += "- Lesen auf externem Speicher";
                            break;
                        case Android.Manifest.Permission.WriteExternalStorage:
                            message += "- Schreiben auf externem Speicher";
                            break;
                        case Android.Manifest.Permission.ManageExternalStorage:
                            message += "- Verwalten des externen Speichers";
                            break;
                        case Android.Manifest.Permission.ReadMediaImages:
                            message += "- Lesen von Bildern";
                            break;
                        // A denied permission not named here still counts as rejected, but it adds
                        // no line and no newline.
                        default:
                            continue;
                    }
                    // A newline follows each entry unless its index is the last one, so a trailing
                    // newline stays when the last permission was granted. For example, Camera and
                    // ReadExternalStorage denied with WriteExternalStorage granted give two lines
                    // plus a final newline.
                    if (i < grantResults.Length - 1)
                    {
                        message += System.Environment.NewLine;
                    }
                }
            }
            
            // An empty grantResults array leaves nothing rejected, so the action runs as if
            // everything were granted.
            if (rejectedPermissions.Count == 0)
            {
                PermissionGrantedAction?.Invoke();
            }
            else
            {
                // The heading depends on the request code and on whether one or several
                // permissions were denied. Any other code shows the list without a heading.
                if (requestCode == CameraPermissionRequestCode)
                {
                    if (rejectedPermissions.Count == 1)
                    {
                        message = "Um die Kamera nutzen zu können, bestätigen Sie die folgende Berechtigung:" + System.Environment.NewLine + message;
                    }
                    else
                    {
                        message = "Um die Kamera nutzen zu können, bestätigen Sie die folgenden Berechtigungen:" + System.Environment.NewLine + message;
                    }
                }
                else if (requestCode == GalleryPermissionRequestCode)
                {
                    if (rejectedPermissions.Count == 1)
                    {
                        message = "Um Bilder aus der Galerie auswählen zu können, bestätigen Sie die folgende Berechtigung:" + System.Environment.NewLine + message;
                    }
                    else
                    {
                        message = "Um Bilder aus der Galerie auswählen zu können, bestätigen Sie die folgenden Berechtigungen:" + System.Environment.NewLine + message;
                    }
                }
                // The action is not invoked on this path; the caller only sees the popup.
                Overlays.Popup.Show(message);
            }
        }
    }
}
