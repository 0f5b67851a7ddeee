/*
 * Shows a QR code: a loading flag, plus a content string and text rows.
 */
using System.Collections.Generic;

namespace PrisaRo.Modules.QrCode
{
    public interface IQrCodeDelegate
    {
        bool IsLoading { get; set; }
        void SetContent(string qrCodeString, List<QrTextRow> textRows);
    }
}
