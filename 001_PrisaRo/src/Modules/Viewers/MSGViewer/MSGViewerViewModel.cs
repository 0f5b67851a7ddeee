/*
 * Shows a stored e-mail read from an Outlook .msg file or, for any other extension, a MIME .eml
 * file, and offers sharing the file and opening its attachments. The constructor picks the loader,
 * which first fills the header properties and the HTML body and then walks the attachments: inline
 * parts are embedded into that HTML as base64 data URIs, the others are copied into Attachments.
 * Opening an attachment writes it to the temp folder and hands it to the platform document viewer,
 * falling back to the share sheet. A loading error removes the page again and shows a popup with
 * the exception message.
 */
using PrisaRo.Data.FileSystem;
using PrisaRo.Modules.ModuleTemplate;
using MsgReader.Outlook;
using static MsgReader.Outlook.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Xamarin.Forms;
using RecipientType = MsgReader.Outlook.RecipientType;
using Xamarin.Forms.Internals;
using PrisaRo.Overlays;

namespace PrisaRo.Modules.Viewers.MSGViewer
{
    public class FileAttachment
    {
        public string FileName { get; set; }
        public byte[] Data { get; set; }
    }

    public class MSGViewerViewModel : ModulePageViewModel
    {
        public string Sender { get; set; }
        public LocalFile EmailFile { get; set; }
        private HtmlWebViewSource _HtmlEmailBody;
        public HtmlWebViewSource HtmlEmailBody
        {
            get
            {
                return _HtmlEmailBody;
            }
            set
            {
                _HtmlEmailBody = value;
                NotifyPropertyChanged(nameof(HtmlEmailBody));
            }
        }

        public string BodyText { get; set; }
        public string EmailSubject { get; set; }
        public string Empfaenger { get; set; }
        public string Kopie { get; set; }
        public string Blindkopie { get; set; }

        private DateTime _SentOn;
        public DateTime SentOn
        {
            get
            {
                return _SentOn;
            }
            set
            {
                _SentOn = value;
                NotifyPropertyChanged(nameof(SentOn));
            }
        }
        public List<FileAttachment> Attachments { get; set; }
        /// <summary>
        /// Example: three entries give Anhänge (3 Stück). Attachments is created first in the
        /// constructor, so the label works even if loading fails later.
        /// </summary>
        public string AttachmentLabelText { get { return "Anhänge (" + Attachments.Count.ToString() + " Stück)"; } }

        public ICommand ShareCommand { get; set; }
        public ICommand OpenAttachmentCommand { get; set; }

        /// <summary>
        /// Only HtmlEmailBody and SentOn raise change notifications; the other properties raise
        /// none when set.
        /// </summary>
        public MSGViewerViewModel(string previousPageTitle, LocalFile localFile) : base()
        {
            try
            {
                Attachments = new List<FileAttachment>();

                EmailFile = localFile;
                // The comparison is exact and case-sensitive, so an extension such as MSG is
                // handed to the EML loader.
                if (localFile.Extension == "msg")
                {
                    LoadMsgFile(localFile);
                }
                else
                {
                    //Eml Datei wird geöffnet
                    LoadEmlFile(localFile);
                }

                ShareCommand = new Command(ShareMessage);
                OpenAttachmentCommand = new Command(OpenAttachment);

                PageTitle = "Email";
                PreviousPageTitle = previousPageTitle;
            }
            catch(Exception ex)
            {
                //Seite aus dem Stapel entfernen
                ModulePage.PopAsync(true);

                //fehlermeldung
                Popup.Show("Beim Öffnen dieser E-Mail ist ein Fehler aufgetreten." + Environment.NewLine + "Fehlermeldung:" + Environment.NewLine + ex.Message);
            }
        }

        private void LoadMsgFile(LocalFile localFile)
        {
            // The properties must be assigned before the attachments, because inline images are
            // spliced into the HtmlEmailBody created there.
            using (var msg = new Message(localFile.Path, FileAccess.Read))
            {             
                AssignDataFromMsgProperties(msg);
                AddFileFromMsgAttachments(msg);
            }
        }


        #region Dateioperationen
        public void LoadEmlFile(LocalFile localFile)
        {
            var imported_eml_file = MsgReader.Mime.Message.Load(new FileInfo(localFile.Path));

            AssignDataToProperties(imported_eml_file);
            AddFileAttachments(imported_eml_file);
        }

        /// <summary>
        /// Header fields keep their values when the file has no headers; a missing HTML body
        /// becomes an empty string so the inline-image replacement always has text to work on.
        /// </summary>
        private void AssignDataToProperties(MsgReader.Mime.Message emlFile)
        {
            if(emlFile.Headers != null)
            {
                Sender = emlFile.Headers.From?.Raw;
                Empfaenger = string.Join(", ", emlFile.Headers.To);
                Kopie = string.Join(", ", emlFile.Headers.Cc);
                Blindkopie = string.Join(", ", emlFile.Headers.Bcc);
                SentOn = emlFile.Headers.DateSent.DateTime;
                EmailSubject = emlFile.Headers.Subject;
            }

            HtmlEmailBody = new HtmlWebViewSource();

            if (emlFile.HtmlBody != null)
            {
                HtmlEmailBody.Html = emlFile.HtmlBody.GetBodyAsText();
            }
            else
            {
                HtmlEmailBody.Html = "";
            }
        }

        private void AssignDataFromMsgProperties(Message msg)
        {
            // Recipients are split by type into comma-separated lists of their raw address
            // strings.
            Empfaenger = string.Join(", ", msg.Recipients.Where(x => x.Type == RecipientType.To).Select(x => x.Raw).ToArray());
            Kopie = string.Join(", ", msg.Recipients.Where(x => x.Type == RecipientType.Cc).Select(x => x.Raw).ToArray());
            Blindkopie = string.Join(", ", msg.Recipients.Where(x => x.Type == RecipientType.Bcc).Select(x => x.Raw).ToArray());

            Sender = msg.Sender?.Raw;
            SentOn = msg.SentOn.Value.DateTime;
            EmailSubject = msg.Subject;

            HtmlEmailBody = new HtmlWebViewSource
            {
                Html = msg.BodyHtml
            };
        }

        /// <summary>
        /// Non-inline parts are copied with Clone so each FileAttachment owns its own byte array.
        /// </summary>
        private void AddFileAttachments(MsgReader.Mime.Message emlFile)
        {
            emlFile.Attachments.ForEach(element =>
            {
                //InlineBilder in den HTML-Text einsetzen
                if (element.IsInline)
                {
                    AddInlineImageToBody(element);
                }
                else
                {
                    //alle anderen Attachments als File zu den Attachments hinzufügen
                    Attachments.Add(new FileAttachment
                    {
                        FileName = element.FileName,
                        Data = (byte[])element.Body.Clone()
                    });
                }
            });
        }

        private void AddFileFromMsgAttachments(Message msg)
        {
            msg.Attachments.ForEach(element =>
            {
                // Entries that are not Attachment objects are skipped, so they appear neither in
                // the body nor in the list.
                if(element is Attachment attachment)
               {
                    //InlineBilder in den HTML-Text einsetzen
                    if (attachment.IsInline)
                    {
                        AddInlineImageToBody(attachment);
                    }
                    else
                    {
                        //alle anderen Attachments als File zu den Attachments hinzufügen
                        Attachments.Add(new FileAttachment
                        {
                            FileName = attachment.FileName,
                            Data = (byte[])attachment.Data.Clone()
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Replaces only the first remaining src="cid:..." reference, whatever id it names, so
        /// inline parts land in src attributes in the order they are enumerated; the media type
        /// comes from the part's content type.
        /// </summary>
        private void AddInlineImageToBody(MsgReader.Mime.MessagePart attachment)
        {
            Regex rx = new Regex("src\\s*=\\s*\"cid:(.+?)\"");
            HtmlEmailBody.Html = rx.Replace(HtmlEmailBody.Html, "src=\"data:" + attachment.ContentType.MediaType + ";base64, " + Convert.ToBase64String(attachment.Body) + "\"", 1);
            
        }

        /// <summary>
        /// Same substitution for .msg attachments, but the media type is derived from the file
        /// extension: Logo.PNG gives data:image/png, and a missing name gives data:image/ with no
        /// subtype.
        /// </summary>
        private void AddInlineImageToBody(Attachment attachment)
        {
            Regex rx = new Regex("src\\s*=\\s*\"cid:(.+?)\"");
            HtmlEmailBody.Html = rx.Replace(HtmlEmailBody.Html, "src=\"data:image/" + Path.GetExtension(attachment.FileName ?? "").TrimStart('.').ToLowerInvariant() + ";base64, " + Convert.ToBase64String(attachment.Data) + "\"", 1);
        }

        /// <summary>
        /// Writes the bytes to the temp folder under the attachment's own name, deleting any
        /// existing file of that name first, so two attachments with equal names share one file and
        /// the later one wins.
        /// </summary>
        private LocalFile AttachmentToFile(FileAttachment attachment)
        {
            string file_path = Path.Combine(Path.GetTempPath(), attachment.FileName);

            if (File.Exists(file_path))
            {
                File.Delete(file_path);
            }

            File.WriteAllBytes(file_path, attachment.Data);

            return new LocalFile(Path.GetTempPath(), attachment.FileName, "");
        }

        /// <summary>
        /// Does nothing unless the command parameter is a FileAttachment; any non-empty message
        /// from the document viewer makes it offer the file through the share sheet instead.
        /// </summary>
        private async void OpenAttachment(object obj)
        {
            if (obj is FileAttachment attachment)
            {
                var renderedFile = AttachmentToFile(attachment);
                string message = DependencyService.Get<Dependencies.IDocumentViewer>().ShowDocumentFile(renderedFile.DirectoryPath, renderedFile.File, renderedFile.ContentType);

                if (message != "") await Tools.ShareFile(renderedFile.Path, renderedFile.ContentType);
            }
        }

        /// <summary>
        /// Shares the original e-mail file as loaded, not the rendered view.
        /// </summary>
        private async void ShareMessage()
        {
            await Tools.ShareFile(EmailFile.Path, EmailFile.ContentType);
        }
        #endregion
    }
}
