/*
 * Scans a barcode or QR code with the ZXing mobile scanner and wraps the text in a ScanResult.
 * ScanAsync reads the extended Code 39 setting and checks camera permission. It swaps the current
 * view model's back command for the duration of the scan, and SelectMaxResolution chooses the
 * camera resolution.
 */
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using System.Linq;
using System.Threading.Tasks;
using ZXing.Mobile;

namespace PrisaRo.Models
{
    public class Scanner
    {
        public Scanner() { }

        public async Task<ScanResult> ScanAsync(string title = "Richten Sie die Kamera auf den QR- oder Barcode")
        {
            // An unset or unparsable setting leaves useExtendedCode39 false.
            bool.TryParse(Einstellung.Lesen(Einstellung.Keys.ScannerUseExtendedCode39, null), out bool useExtendedCode39);
            var scanOptions = new MobileBarcodeScanningOptions()
            {
                TryHarder = true,
                AutoRotate = true,
                UseNativeScanning = true,
                DisableAutofocus = false,
                CameraResolutionSelector = SelectMaxResolution,
                UseCode39ExtendedMode = useExtendedCode39
            };

            var scanner = new MobileBarcodeScanner()
            {
                TopText = title,
                BottomText = "",
            };

            if (!await Tools.CheckCameraPermissionAsync(
                "Bestätigen Sie die Kamera-Zugriffsberechtigung."))
            {
                return ScanResult.CreateErrorResult(
                    "Bestätigen Sie die Kamera-Zugriffsberechtigung in den Systemeinstellungen Ihres Gerätes.");
            }

            // Workaround to fix navigate back button while using ZXing.Net.Mobile:
            // https://github.com/Redth/ZXing.Net.Mobile/issues/523
            var viewModel = ModulePage.GetCurrentViewModel();
            // Keeps the original back command so it can be put back both when the temporary
            // command runs and after Scan returns.
            System.Windows.Input.ICommand tempNavigateBackCommand = null;
            if (viewModel != null)
            {
                tempNavigateBackCommand = viewModel.NavigateBackCommand;
                viewModel.NavigateBackCommand = new Xamarin.Forms.Command(() =>
                {
                    viewModel.NavigateBackCommand = tempNavigateBackCommand;
                });
            }

            var result = await scanner.Scan(scanOptions);

            if (viewModel != null && tempNavigateBackCommand != null)
            {
                viewModel.NavigateBackCommand = tempNavigateBackCommand;
            }

            // A scan with no result or no text gives an empty code and no error, so callers get no
            // failure message.
            if (result == null || result.Text == null)
            {
                return ScanResult.CreateResult("");
            }

            return ScanResult.CreateResult(result.Text);
        }

        /// <summary>
        /// Picks the widest resolution not above 1920 pixels, e.g. widths 3840, 1920 and 1280 give
        /// 1920. If every width exceeds 1920, e.g. 4000 and 3840, the fallback returns the first
        /// entry with the largest width, 4000.
        /// </summary>
        private static CameraResolution SelectMaxResolution(System.Collections.Generic.List<CameraResolution> availableResolutions)
        {
            foreach (var resolution in Tools.DistinctBy(availableResolutions, r => r.Width).OrderByDescending(r => r.Width).ToList())
            {
                if(resolution.Width <= 1920)
                {
                    return resolution;
                }
            }

            var maxWidth = availableResolutions.Max(r => r.Width);
            return availableResolutions.First(a => a.Width == maxWidth);
        }
    }
}
