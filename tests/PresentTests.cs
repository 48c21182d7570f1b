/*
 * Covers presenting files: signing in to GoogleDriveService and O365Service, browsing, uploading,
 * loading thumbnails, and asking a connected pod to present or co-edit a drive document.
 * SignInAsync awaits TryConnectAsync(false) through StandInHost.Within and hands back the same
 * service, so every test works on the providers' Default instances. The pod test gets an access
 * token from O365Service and passes it in the DocumentInfo; when the same document is sent without
 * a token, the pod reports a failed preload.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WhiteboardBase;
using Xunit;

namespace ClientVelvevo.Tests
{
    /// <summary>The present job, through the drive services and the pod client as PresentWindow calls them.</summary>
    public class PresentTests
    {
        private static async Task<DriveService> SignInAsync(DriveService drive)
        {
            _ = StandInHost.Server;
            Assert.True(await StandInHost.Within(drive.TryConnectAsync(false)));
            return drive;
        }

        [Fact]
        public async Task SignIn_ToEachProviderListsItsRootItems()
        {
            // Both providers are held to the same expectations, so their root listings must
            // contain the same named items.
            foreach (var drive in new DriveService[] { GoogleDriveService.Default, O365Service.Default })
            {
                await SignInAsync(drive);
                Assert.NotNull(drive.User);
                Assert.True(drive.SelectedItem.IsFolder);
                Assert.Contains("Slides.pptx", drive.Items.Select(i => i.Name));
                Assert.All(drive.Items, i => Assert.Equal(drive.ProviderType, i.DriveProviderType));
                // Files come back as ADManagerFile, whose DriveId and Id the pod test passes on.
                Assert.IsType<ADManagerFile>(drive.Items.Single(i => i.Name == "Notes.docx"));

                // Opening Projects replaces Items with that folder's content, here a single file.
                await drive.OpenFolderAsync(drive.Items.Single(i => i.Name == "Projects"));
                Assert.Equal("Plan.xlsx", Assert.Single(drive.Items).Name);
                await drive.OpenFolderAsync(null);
            }
        }

        [Fact]
        public async Task DroppedFile_IsUploadedIntoTheShownFolder()
        {
            var drive = await SignInAsync(GoogleDriveService.Default);
            var path = Path.Combine(Path.GetTempPath(), "Dropped " + Guid.NewGuid().ToString("N") + ".pdf");
            // The random part of the name keeps the upload from matching an item already in the
            // folder.
            File.WriteAllBytes(path, new byte[] { 37, 80, 68, 70 });
            try
            {
                // The upload goes into SelectedItem, the folder being shown, and Items shows the
                // new file only after ReloadCurrentItemsAsync.
                await drive.TryUploadFileAsync(drive.SelectedItem, path, CancellationToken.None);
                await drive.ReloadCurrentItemsAsync();
                // Names are compared ignoring case, and the uploaded bytes are checked on the
                // server record that has the same Id.
                var uploaded = drive.Items.Single(i => string.Equals(i.Name, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase));
                Assert.Equal(new byte[] { 37, 80, 68, 70 }, StandInHost.Server.Google.Items.Single(i => i.Id == uploaded.Id).Content);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public async Task Thumbnail_UrlLoadsAnImage()
        {
            var drive = await SignInAsync(O365Service.Default);
            // The thumbnail's Url must be fetchable with a plain HttpClient and must decode into
            // an image of non-zero width.
            var thumbnail = await drive.TryGetThumbnailsAsync(drive.Items.Single(i => i.Name == "Slides.pptx"));
            using (var http = new HttpClient())
            using (var image = new Bitmap(new MemoryStream(await http.GetByteArrayAsync(thumbnail.Url.ToUri()))))
            {
                Assert.True(image.Width > 0);
            }
            // A folder has no thumbnail, so the call returns null rather than throwing.
            Assert.Null(await drive.TryGetThumbnailsAsync(drive.Items.Single(i => i.Name == "Projects")));
        }

        [Fact]
        public async Task Documents_ArePresentedAndCollaboratedOnThePod()
        {
            var oneDrive = await SignInAsync(O365Service.Default);
            var google = await SignInAsync(GoogleDriveService.Default);
            // UserJoined is cleared under Sync so that this pod client can join, whatever earlier
            // tests left on the pod.
            lock (StandInHost.Server.Pod.Sync)
            {
                StandInHost.Server.Pod.UserJoined = null;
            }
            var pod = new PodClient();
            Assert.True(await pod.TryConnectAsync("http://localhost:8034/", CancellationToken.None, null));
            try
            {
                var slides = (ADManagerFile)oneDrive.Items.Single(i => i.Name == "Slides.pptx");
                // GetTokenAsync(true) supplies the access token that goes into the DocumentInfo so
                // the pod can open the OneDrive file.
                var token = await O365Service.Default.GetTokenAsync(true);
                var changed = new TaskCompletionSource<PresentationQuery>();
                // The handler is attached before the start call so that the ShowSucceed raise is
                // not missed.
                pod.DocumentPresentationChanged += (s, e) => changed.TrySetResult(e.Parameter);
                await pod.TryStartOneDrivePresentationAsync(new DocumentInfo { DriveId = slides.DriveId, Id = slides.Id, AccessToken = token.AccessToken });
                var shown = await StandInHost.Within(changed.Task);
                Assert.Equal(PresentationState.ShowSucceed, shown.State);
                Assert.Equal("Slides.pptx", shown.Document.FileName);
                Assert.Equal("presentation", StandInHost.Server.Pod.PresentationMode);

                var notes = (ADManagerFile)google.Items.Single(i => i.Name == "Notes.docx");
                // Google collaboration sends only the item Id, and the pod then shows Notes.docx
                // in collaboration mode.
                await pod.TryStartGoogleDriveCollaborationAsync(new GoogleDriveItem { Id = notes.Id });
                Assert.Equal("Notes.docx", (await pod.TryGetPresentationAsync()).Document.FileName);
                Assert.Equal("collaboration", StandInHost.Server.Pod.PresentationMode);

                // Without the provider's token the pod can't read the document.
                await pod.TryStartOneDriveCollaborationAsync(new DocumentInfo { DriveId = slides.DriveId, Id = slides.Id });
                Assert.Equal(PresentationState.PreloadFailed, (await pod.TryGetPresentationAsync()).State);
            }
            finally
            {
                // Stopping in finally frees the pod for later tests even when an assertion fails.
                await pod.TryStopAsync();
            }
        }
    }
}
