/*
 * Shows a popup with an image file's title, description, file size and pixel dimensions, and lets
 * the user edit the title and description. Edits stay on the popup's own properties until
 * SaveChanges copies them to the file, stores it and runs the caller's callback.
 */
namespace PrisaRo.Overlays {
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime.CompilerServices;
	using PrisaRo.Dependencies;
	using Xamarin.Forms;
	using Xamarin.Forms.Xaml;
	
	
	[Xamarin.Forms.Xaml.XamlCompilationAttribute(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
	public partial class ImageInfoPopup : PrisaRo.Overlays.BasePopup {
		
		/// <summary>
		/// Caller-supplied callback, invoked after SaveChanges stores the edits.
		/// </summary>
		private Action NotifyChange;
		
		public ImageInfoPopup(PrisaRo.Data.FileSystem.LocalFile image, Action notifyInfoChange) {
			this.ImageTitle = image.Title;
			this.Description = image.Description;
			
			this.CurrentImage = image;
			this.CalculateImageSize();
			
			Size size = DependencyService.Get<ImageTools>().GetImageSize(image.Path);
			
			this.PxSize = string.Format("{0} x {1} Pixel", size.Height, size.Width);
			// Editing is allowed only while the file's upload status is Outstanding.
			this.IsEditingEnabled = (image.UploadStatus == PrisaRo.Data.FileUploadStatus.Outstanding);
			
			this.BackgroundClickCommand = new Command(()=>{
			});
			this.NotifyChange = notifyInfoChange;
			// Binding context is set before InitializeComponent so the XAML bindings resolve
			// against these properties.
			this.BindingContext = this;
			this.InitializeComponent();
		}
		
		public string Description {
			get;
			set;
		}
		public string SizeText {
			get;
			set;
		}
		public string PxSize {
			get;
			set;
		}
		public bool IsEditingEnabled {
			get;
			set;
		}
		private void CalculateImageSize() {
			try {
				// Integer division gives whole kilobytes, e.g. 3,500,000 bytes gives 3417, which
				// exceeds 1024 and shows as "3.34 MB". A read failure is swallowed, leaving Size
				// and SizeText unchanged.
				Size = System.IO.File.ReadAllBytes(CurrentImage.Path).Length / 1024;
				if (Size > 1024) {
					Size /= 1024;
					SizeText = Size.ToString("0.00") + " MB";
				} else {
					SizeText = Size.ToString("0.00") + " KB";
				}
			} catch (Exception) {
			}
		}
		public PrisaRo.Data.FileSystem.LocalFile CurrentImage {
			get;
			set;
		}
		
		public double Size {
			get;
			set;
		}
		
		public string FileName {
			get;
			set;
		}
		
		public string ImageTitle {
			get;
			set;
		}
		public System.Windows.Input.ICommand GoBackCommand {
			get {
				return new Command(async ()=>{
					await Pop();
				});
			}
		}
		public System.Windows.Input.ICommand SaveChanges {
			get {
				return new Command(async ()=>{
					// Edited values reach the file only here; GoBackCommand closes without copying
					// them.
					this.CurrentImage.Title = this.ImageTitle;
					this.CurrentImage.Description = this.Description;
					
					this.CurrentImage.SaveToDb();
					
					NotifyChange();
					
					await Pop();
				});
			}
		}
	}
}
