/*
 * Drives a photo pager page that shows either local photos taken from a database query or remote
 * Solrira photos, and lets the user add, describe, draw on, upload and delete them. Pages are only
 * created through the two static Push methods, which fill Images before pushing the page.
 * CurrentPosition indexes into Images and is the shared cursor for the title, the description,
 * editing, deletion and upload; it is -1 when the last photo has been removed. Methods that add or
 * remove photos replace the Images collection, raise change notifications for the derived
 * properties and then recompute the upload button.
 */
using PrisaRo.Data;
using PrisaRo.Data.FileSystem;
using PrisaRo.Dependencies;
using PrisaRo.Enums;
using PrisaRo.Interfaces;
using PrisaRo.Models;
using PrisaRo.Modules.CombinedGallery.Settings;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.Unterschrift;
using PrisaRo.Overlays;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using static PrisaRo.Modules.Unterschrift.UnterschriftModel;

namespace PrisaRo.Modules.FotosLegacy
{
	public class FotosLegacyViewModel : ModulePageViewModel
	{

		/// <summary>
		/// Private so that only the static Push methods create instances; the commands are wired
		/// here, while Images is filled by the caller afterwards.
		/// </summary>
		private FotosLegacyViewModel(string previousPageTitle, GallerySettings settings)
		{
			DeleteImageCommand = new Command(DeleteImage);
			EditImageCommand = new Command(EditImage);
			UploadImageCommand = new AsyncCommand(async () =>
			{
				// Uploads only the photo at the current position, not the whole collection.
				await UploadImage(new List<LocalFile> { Images[CurrentPosition] });
			});
			SwipeCommand = new AsyncCommand(Swipe);
			GetImagesFromDeviceGalleryCommand = new Command(StartPickingImagesFromGalleryIntention);
			GetImageFromCameraCommand = new Command(StartTakingImageFromCameraIntention);
			ShowFotoBeschriftungOverlayCommand = new Command(ShowFotoBeschriftungOverlay);

			PreviousPageTitle = previousPageTitle;
			ImageSettings = settings;
		}

		private ItemObservableCollection<LocalFile> _Images;
		public ItemObservableCollection<LocalFile> Images
		{
			get => _Images;
			set
			{
				_Images = value;
				NotifyPropertyChanged(nameof(Images));
			}
		}

		public ICommand DeleteImageCommand { get; set; }
		public ICommand ShowFotoBeschriftungOverlayCommand { get; set; }
		public ICommand EditImageCommand { get; set; }
		public ICommand UploadImageCommand { get; set; }
		public ICommand SwipeCommand { get; set; }
		public ICommand GetImagesFromDeviceGalleryCommand { get; set; }
		public ICommand GetImageFromCameraCommand { get; set; }
		public GallerySettings ImageSettings { get; set; }

		public string PageTitle
		{
			// Gives "Fotos" when empty, otherwise the position and count, e.g. the second of three
			// uploaded photos reads "Solrira-Fotos (2/3)".
			get => Images.Count == 0 ? "Fotos" : string.Format(Images[CurrentPosition].UploadStatus == FileUploadStatus.Done ? "Solrira-Fotos ({0}/{1})" : "Lokale Fotos ({0}/{1})", CurrentPosition + 1, Images.Count);
		}

		private int _CurrentPosition;
		public int CurrentPosition
		{
			get => _CurrentPosition;
			set
			{
				_CurrentPosition = value;
				NotifyPropertyChanged(nameof(CurrentPosition));
				// PageTitle depends on CurrentPosition, so it is raised together with it.
				NotifyPropertyChanged(nameof(PageTitle));
			}
		}

		public bool ShowOnlyLocalImages { get; set; }

		public bool IsShowingLocalImages
		{
			// True only on a page opened for local images that still has at least one photo.
			get =>
				ShowOnlyLocalImages
				&& Images.Count > 0;
		}

		private bool _ShowUploadButton = false;
		public bool ShowUploadButton
		{
			get => _ShowUploadButton;
			set
			{
				_ShowUploadButton = value;
				// Keeps the sidebar indicator in step with the upload button before bindings are
				// notified.
				ChangeSidebarIndicatorVisibility();
				NotifyPropertyChanged(nameof(ShowUploadButton));
			}
		}

		public bool IsCollectionFilled
		{
			get => Images.Count > 0;
		}

		public string Description
		{
			// Returns an empty string while CurrentPosition is -1 or past the end, e.g. after the
			// last photo was deleted.
			get => CurrentPosition < 0 || CurrentPosition >= Images.Count ? string.Empty : Images[CurrentPosition].Description;
			set
			{
				if (CurrentPosition < 0 || CurrentPosition >= Images.Count) { return; }

				var image = Images[CurrentPosition];
				// Skips writing and notifying when the text is unchanged.
				if (image.Description == value) { return; }

				image.Description = value;
				NotifyPropertyChanged(nameof(Description));
			}
		}

		public Thickness GetMarginForBeschreibung
		{
			get
			{
				// Remote pages reserve 45 units at the bottom; local pages use no margin.
				return !ShowOnlyLocalImages ? new Thickness(0, 0, 0, 45) : new Thickness(0);
			}
		}

		private void ChangeSidebarIndicatorVisibility()
		{
			IsSidebarButtonIndicatorVisible = ShowUploadButton;
		}


		public static async Task PushFotosLegacyPageForLocalImages(string previousPageTitle, Expression<Func<LocalFile, bool>> whereExpression, GallerySettings settings)
		{
			// Local pages filter the stored files with the caller's expression and sort them by
			// Id.
			var viewModel = new FotosLegacyViewModel(previousPageTitle, settings);
			viewModel.ShowOnlyLocalImages = true;

			using (var database = new SqliteDB())
			{
				var images = database.LocalFiles.Where(whereExpression).OrderBy(x => x.Id).ToList();
				viewModel.Images = new ItemObservableCollection<LocalFile>(images);
			}

			// The upload button needs both the setting and at least one photo.
			viewModel.ShowUploadButton = settings.IsUploadAllowed && viewModel.Images.Count > 0;
			await ModulePage.PushAsync(new FotosLegacyPage(viewModel));
		}

		private void UpdateShowUploadButton()
		{
			ShowUploadButton = ImageSettings.IsUploadAllowed && Images.Count > 0;
		}

		public static async Task PushFotosLegacyPageForSolriraImages(string previousPageTitle, GallerySettings settings)
		{
			var viewModel = new FotosLegacyViewModel(previousPageTitle, settings);

			// Remote pages never set ShowUploadButton, so it stays false and the sidebar has no
			// upload entry.
			var images = await LocalFile.GetImagesFromSolrira(DbHelper.ToLabelReferenceTypeString(settings.EntityType), settings.SolriraReference);
			viewModel.Images = new ItemObservableCollection<LocalFile>(images);

			await ModulePage.PushAsync(new FotosLegacyPage(viewModel));
		}

		private void ShowFotoBeschriftungOverlay()
		{
			// Local photos get an editable description; remote photos are shown read-only in a
			// long text overlay.
			if (IsShowingLocalImages)
			{
				string additionalInformationForBetaVersioning = string.Empty;
				int characterLimit = -1;
				// When the version requirement is not met the description is limited to 50
				// characters; -1 passes no limit.
				if (!LabelVersion.IsSolriraVersionRequirementFulfilled(5, 97, new DateTime(2022, 1, 20)))
				{
					characterLimit = 50;
				}
				Popup.Show("", "Beschreibung", false, "Übernehmen", null, null, "Abbrechen", null, true, false, "", false, string.Empty, null, true, Description, 200, additionalInformationForBetaVersioning, characterLimit, (result) =>
				{
					// The callback both updates the bound property and saves the record, so the
					// text survives leaving the page.
					Description = result;
					Images[CurrentPosition].Description = Description;
					Images[CurrentPosition].SaveToDb();
				});
			}
			else { LongtextOverlay.Show(Description, "Beschreibung"); }
		}


		public override List<Models.SidebarContentGroup> GetAdditionalSidebarContent()
		{
			// While uploading is offered, the sidebar gets one "Hochladen" group with a single
			// entry bound to the upload command.
			if (ShowUploadButton)
			{
				return new()
				{
					new("Hochladen")
					{
						new()
						{
							Text = "Hochladen",
							Command = UploadImageCommand,
							Source = "cloud.png"
						}
					}
				};
			}

			return base.GetAdditionalSidebarContent();
		}

		public bool IsNewPositionInsideArrayBounds(int increment)
		{
			// E.g. with three photos at position 2, +1 gives 3 and is rejected, -1 gives 1 and is
			// accepted.
			return
				CurrentPosition + increment < Images.Count
				&& CurrentPosition + increment >= 0;
		}

		public async Task IncrementPosition(int increment)
		{
			if (!IsNewPositionInsideArrayBounds(increment)) { return; }

			// The target photo is downloaded first; if that fails the error is shown and the
			// position stays put.
			string errorMessage = await SetImageToFullResolution(CurrentPosition + increment);
			if (!string.IsNullOrEmpty(errorMessage))
			{
				Popup.Show(errorMessage);
				return;
			}

			CurrentPosition += increment;
		}

		public async Task<string> SetImageToFullResolution(int newPosition)
		{
			// Has local image. No updating needed.
			if (Images[newPosition].DownloadStatus == FileDownloadStatus.Done) { return string.Empty; }

			return await DownloadFullResolutionOfImage(newPosition);
		}

		public async Task<string> DownloadFullResolutionOfImage(int newPosition)
		{
			if (Images[newPosition].DownloadStatus == FileDownloadStatus.Done) { return string.Empty; }

			// The overlay is handed to Download and is taken down before the error is checked, so
			// it closes on failure too.
			var loadingOverlay = new LoadingOverlay("", string.Empty, false);
			await loadingOverlay.Show();
			var errorMessage = await Images[newPosition].Download(loadingOverlay);
			await loadingOverlay.FadeOutAndPop();
			if (!string.IsNullOrEmpty(errorMessage)) { return errorMessage; }

			// Marking the photo as done makes later visits skip the download.
			Images[newPosition].DownloadStatus = FileDownloadStatus.Done;
			return string.Empty;
		}

		public override bool IsHomebuttonVisible()
		{
			return !IsShowingLocalImages;
		}

		private async Task Swipe(object obj)
		{
			// "Right" moves to the previous photo; any other value moves to the next.
			var dir = (string)obj;
			int step;
			if (dir == "Right")
			{
				step = -1;
			}
			else
			{
				step = +1;
			}
			await IncrementPosition(step);
			// Raised after the move because Description reads the photo at the new position.
			NotifyPropertyChanged(nameof(Description));
		}

		private async void StartPickingImagesFromGalleryIntention()
		{
			// On Android permission is checked through a platform service with a callback; on
			// other platforms the storage check is awaited and a refusal ends the call.
			if (Device.RuntimePlatform == Device.Android)
			{
				DependencyService.Get<IPermissionChecker>().CheckGalleryPermission(async () =>
				{
					await GetImageFromDeviceGallery();
				});
			}
			else
			{
				if (!await Tools.CheckStoragePermissionAsync("Bitte bestätigen Sie die Speicher-Zugriffsberechtigung!"))
				{
					return;
				}

				await GetImageFromDeviceGallery();
			}
		}

		private async Task GetImageFromDeviceGallery()
		{
			var photos = await App.PhotosPicker.PickPhotosAsync();
			if (photos == null) { return; }

			// Each picked photo is stored as a finished download waiting for upload, tagged with
			// the gallery context and saved before it is added.
			foreach (var photo in photos)
			{
				var localFile = new LocalFile(photo.Path)
				{
					TimeStampGuid = Tools.GetTimestampGuid(),
					Guid = photo.Guid,
					Type = MediaFileType.Image,
					DownloadStatus = FileDownloadStatus.Done,
					UploadStatus = FileUploadStatus.Outstanding
				};
				ImageSettings.SetLocalImageContext(localFile);
				localFile.SaveToDb();
				Images.Add(localFile);
			}

			Images = new ItemObservableCollection<LocalFile>(Images); // needed to update UI
			// Moves the cursor from -1 to the first photo when the page was empty.
			if (CurrentPosition < 0) { CurrentPosition = 0; }

			NotifyPropertyChanged(nameof(IsCollectionFilled));
			NotifyPropertyChanged(nameof(PageTitle)); // needs to be called even if CurrentPosition didn't change
			NotifyPropertyChanged(nameof(IsShowingLocalImages));
			UpdateShowUploadButton();
		}

		public async Task<MediaFile> GetImageAsFile(bool inGalerieSpeichern, string guid, double breite, double hoehe, double quality)
		{
			try
			{
				IMedia cm = CrossMedia.Current;
				// MaxWidthHeight uses the smaller of the two sizes and quality is scaled to a
				// percentage, e.g. 0.8 becomes 80.
				var options = new StoreCameraMediaOptions
				{
					SaveToAlbum = inGalerieSpeichern,
					Name = $"{guid}.jpg",
					MaxWidthHeight = (int)Math.Min(breite, hoehe),
					CompressionQuality = (int)Math.Round(quality * 100),
					PhotoSize = PhotoSize.Medium
				};
				return await cm.TakePhotoAsync(options);
			}
			catch (Exception)
			{
				Popup.Show(@"Das Foto konnte nicht aufgenommen werden. Bitte prüfen Sie die Kamera- und Speicherberechtigung für Label Mobile in den Systemeinstellungen und versuchen Sie es erneut.");
				return null;
			}
		}

		public LocalFile CreateLocalFileWithNewPath(string newPath, string guid)
		{
			// Builds the same kind of record as a gallery pick: already downloaded, upload
			// outstanding, with the gallery context set.
			var localFile = new LocalFile(newPath);
			localFile.Guid = guid;
			localFile.TimeStampGuid = Tools.GetTimestampGuid();
			localFile.Type = MediaFileType.Image;
			localFile.DownloadStatus = FileDownloadStatus.Done;
			localFile.UploadStatus = FileUploadStatus.Outstanding;
			ImageSettings.SetLocalImageContext(localFile);
			return localFile;
		}

		private async void StartTakingImageFromCameraIntention()
		{
			if (Device.RuntimePlatform == Device.Android)
			{
				DependencyService.Get<IPermissionChecker>().CheckCameraPermission(async () =>
				{
					await TakeImageFromCamera();
				});
			}
			else
			{
				// Camera permission is requested before storage permission; refusing either ends
				// the call.
				if (!await Tools.CheckCameraPermissionAsync("Bestätigen Sie die Kamera-Zugriffsberechtigung."))
				{
					return;
				}
				if (!await Tools.CheckStoragePermissionAsync("Bitte bestätigen Sie die Speicher-Zugriffsberechtigung!"))
				{
					return;
				}

				await TakeImageFromCamera();
			}
		}

		private async Task TakeImageFromCamera()
		{
			await CrossMedia.Current.Initialize();
			if (!(CrossMedia.Current.IsCameraAvailable && CrossMedia.Current.IsTakePhotoSupported))
			{
				await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Keine Kamera", "Keine Kamera verfügbar", "OK");
				return;
			}

			var guid = Guid.NewGuid().ToString();

			var inGalerieSpeichern = false;
			// If the setting is missing or unparsable, TryParse leaves the flag false.
			bool.TryParse(Data.Einstellung.Lesen(Einstellung.Keys.InGalerieSpeichern, null), out inGalerieSpeichern);

			var (breite, hoehe, quality) = ImageTools.GetResizeSettings();
			var file = await GetImageAsFile(inGalerieSpeichern, guid, breite, hoehe, quality);
			if (file == null)
			{
				return;
			}

			var filename = Path.GetFileName(file.Path);
			var newFullFilePath = Path.Combine(LocalFile.GetPicturesDirectoryPath(), filename);
			// The photo is moved into the app pictures folder under its own file name before the
			// record with that path is saved.
			File.Move(file.Path, newFullFilePath);

			var newLocalFile = CreateLocalFileWithNewPath(newFullFilePath, guid);
			newLocalFile.SaveToDb();

			Images.Add(newLocalFile);
			Images = new ItemObservableCollection<LocalFile>(Images); // needed to update UI
			if (CurrentPosition < 0) { CurrentPosition = 0; }

			NotifyPropertyChanged(nameof(IsCollectionFilled));
			NotifyPropertyChanged(nameof(CurrentPosition)); // needs to be called even if CurrentPosition didn't change
			NotifyPropertyChanged(nameof(PageTitle)); // needs to be called even if CurrentPosition didn't change
			NotifyPropertyChanged(nameof(IsShowingLocalImages));
			UpdateShowUploadButton();
		}

		private async void EditImage()
		{
			var currentImage = Images[CurrentPosition];
			DependencyService.Get<ImageTools>().GetImageSize(currentImage.Path);
			var orientationMsg = "ForcePortrait";
			// The drawing page opens with the current photo as background; when drawing finishes,
			// BemalenFertig leads to SwapFoto, which replaces this photo's file.
			var unterschriftModel = new UnterschriftModel(PageTitle);
			unterschriftModel.BemalenFertig += UnterschriftModel_BemalenFertig;
			var uparam = new UnterschriftModel.UnterschriftParameters() { PageTitle = "Zeichnen", Hintergrundbild = currentImage.Path };
			// The drawing page is only built when UpdateModel returns true.
			await ModulePage.PushAsync(async () => await UpdateModel(unterschriftModel, uparam) ? new UnterschriftPage(unterschriftModel, orientationMsg) : null);
		}

		private void UnterschriftModel_BemalenFertig(object sender, BemalenEventArgs e)
		{
			SwapFoto(e.Bildpfad);
		}

		/// <summary>
		/// Prefers the next photo and falls back to the previous one, so after a delete the view
		/// lands on a neighbour.
		/// </summary>
		public async Task MoveToNextAvailableImage()
		{
			if (CurrentPosition + 1 < Images.Count)
			{
				await IncrementPosition(1);
			}
			else if (CurrentPosition > 0 && CurrentPosition - 1 < Images.Count)
			{
				await IncrementPosition(-1);
			}

			// Images has not had the photo removed yet when called from delete or upload, so this
			// only fires if the collection was already empty.
			if (Images.Count == 0)
			{
				CurrentPosition -= 1;
			}
			NotifyPropertyChanged(nameof(Images));
		}

		private void DeleteImage()
		{
			// The removal runs only when the user confirms with "Ja".
			Popup.Show("Möchten Sie das Bild wirklich löschen?", "Entfernen", false, "Ja", null, async () =>
			{
				var currentImage = Images[CurrentPosition];
				var removedPosition = CurrentPosition;
				await MoveToNextAvailableImage();
				currentImage.Delete();
				Images.Remove(currentImage);
				// E.g. three photos at 1: the cursor moves to 2, the photo is removed and 2 drops
				// to 1, the former third photo; with a single photo at 0, removal leaves 0 equal
				// to the count, so it becomes -1.
				if (CurrentPosition > removedPosition || CurrentPosition == Images.Count) { CurrentPosition--; }

				NotifyPropertyChanged(nameof(IsCollectionFilled));
				NotifyPropertyChanged(nameof(Description)); // This is done, in case the last picture sets the CurrentPosition to 0 (but CurrentPositioon has not changed) and the Description changes to String.Empty
				Images = new ItemObservableCollection<LocalFile>(Images); // needed to update UI
				NotifyPropertyChanged(nameof(PageTitle));
				UpdateShowUploadButton();
			}, "Nein");
		}

		public async Task<string> UploadImage(IEnumerable<LocalFile> files)
		{
			string errorMessage = string.Empty;
			var loadingOverlay = new LoadingOverlay("", "Foto hochladen");
			await loadingOverlay.Show();
			var imageFilesUploader = new ImageFilesUploader(files, loadingOverlay);
			var errors = await imageFilesUploader.Upload();
			// Each error is followed by two line breaks; an empty list gives an empty string and
			// counts as success.
			errorMessage = errors.Aggregate("", (result, entry) => result + entry + System.Environment.NewLine + System.Environment.NewLine);
			await loadingOverlay.FadeOutAndPop();

			if (errorMessage != string.Empty)
			{
				Popup.Show(errorMessage);
			}
			else
			{
				// On success the uploaded current photo is removed from the local list and
				// deleted, with the same cursor adjustment as a manual delete.
				var currentImage = Images[CurrentPosition];
				var removedPosition = CurrentPosition;
				await MoveToNextAvailableImage();
				currentImage.Delete();
				Images.Remove(currentImage);

				if (CurrentPosition > removedPosition) { CurrentPosition--; }
				if (CurrentPosition == Images.Count) { CurrentPosition--; }

				NotifyPropertyChanged(nameof(Description));
				NotifyPropertyChanged(nameof(PageTitle));
				NotifyPropertyChanged(nameof(IsCollectionFilled));
			}
			UpdateShowUploadButton();
			// Errors are shown in a popup here, so callers always get an empty string.
			return string.Empty;
		}

		private void SwapFoto(string fullPath)
		{
			var currentImage = Images[CurrentPosition];
			// The old file is removed from disk before the record points to the drawn image and is
			// saved.
			currentImage.DeleteFileFromFileSystem();
			currentImage.UpdatePath(fullPath);
			currentImage.SaveToDb();
		}

		internal void RemoveSolriraImages()
		{
			// Deletes the files on disk of every photo with a path; the entries stay in Images.
			var localImages = Images.Where(x => !string.IsNullOrEmpty(x.Path));
			foreach (var localImage in localImages)
			{
				localImage.DeleteFileFromFileSystem();
			}
		}
	}
}
