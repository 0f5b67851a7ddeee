/*
 * Uploads a customer order and, before it, its follow-up order if that one is not yet Done,
 * showing the Uploader's loading overlay throughout. For the duration of the run, the overlay is
 * set as RequestHandler.Instance.Loader. Errors from both steps are collected and returned as one
 * text, with an empty string meaning success.
 */
using PrisaRo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PrisaRo.Data {
  public class OrderUploader {
    private KDAuftr Order { get; set; }
    private KDAuftr FollowUpOrder { get; set; }
    private KDAuftraegeDelegate OrderDelegate { get; set; }

    public OrderUploader(
      KDAuftr order,
      KDAuftr followupOrder,
      KDAuftraegeDelegate orderDelegate) {

      Order = order;
      FollowUpOrder = followupOrder;
      OrderDelegate = orderDelegate;
    }

    public async Task<string> Upload() {
      using (var uploader = new Uploader()) {
        await uploader.LoadingOverlay.Show();
        RequestHandler.Instance.Loader = uploader.LoadingOverlay;

        List<string> errorMessages = new List<string>();

        // upload followup if not uploaded yet
        if (FollowUpOrder != null && FollowUpOrder.UploadStatus != OrderUploadStatus.Done) {
          uploader.LoadingOverlay.SetMessage("Folgeauftrag wird hochgeladen");
          // A follow-up failure is recorded, but the main order is still uploaded.
          string errorMessage = await FollowUpOrder.UploadAsNewOrder();
          if (!string.IsNullOrEmpty(errorMessage)) {
            errorMessages.Add(
              "Beim Hochladen des Folgeauftrages ist folgender Fehler aufgetreten: "
              + System.Environment.NewLine
              + errorMessage
            );
          }
        }

        // upload order
        List<string> errors = await uploader.UploadKdAuftrag(Order);
        if (errors.Count == 0) {
          // The delegate hears of the order only when the main upload reported no errors,
          // regardless of any follow-up error.
          OrderDelegate?.AuftragDeleted(Order);
        } else {
          errorMessages.AddRange(errors);
        }
        RequestHandler.Instance.Loader = null;
        await uploader.LoadingOverlay.FadeOutAndPop();

        // show errors
        if (errorMessages.Count > 0) {
          // Each message is followed by two newlines, e.g. "A" and "B" become "A", blank line,
          // "B", blank line.
          return errorMessages.Aggregate("", (result, entry) => {
            return result + entry + System.Environment.NewLine + System.Environment.NewLine;
          });
        }
      }

      return "";
    }
  }
}
