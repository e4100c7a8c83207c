/*
 * Implements the window's Drive and Bin pages, the storage card, the setup checks, the status
 * refresh and the pairing QR code. Drive actions keep _drivePath as the current folder and pass
 * paths through DriveStore, DScope and _drive, then call RefreshDrive or RefreshBin to rebuild the
 * list from disk. Setup validates and saves the folders, then stops the server and clears _store
 * so the next refresh binds to the new folders. RefreshAsync sends the heartbeat and applies its
 * results to trust, pairing, reconcile and status text, while a countdown hides the QR code once
 * it expires or a new phone appears.
 */
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Windows.Storage.Pickers;
using Path = System.IO.Path;
using FileSyncClient.Services;
using QRCoder;

namespace FileSyncClient
{
    // The Drive and Bin pages, the storage card, setup, status and pairing.
    public sealed partial class MainWindow
    {
        /// <summary>
        /// Rebuilds the Drive list for _drivePath and sets the empty text and the breadcrumb label;
        /// for example "Trips/Summer" is shown as "Trips  ›  Summer". Each row's detail is "Folder"
        /// or the size, then the modified time.
        /// </summary>
        private void RefreshDrive()
        {
            // A folder above may have been removed meanwhile: go up and try again,
            // a limited number of times.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                try
                {
                    // A DriveException below the top folder moves _drivePath to DriveStore.Parent
                    // and the loop retries. At the top folder the first filter fails, so the same
                    // exception reaches the second catch, which shows an error and stops. After 20
                    // failed attempts the loop ends and the old list stays.
                    var rows = DScope.List(CurrentUserId, CurrentName, _drivePath);
                    DriveList.ItemsSource = rows.Select(en => new DriveItem(
                        en.Name, en.IsDir,
                        (en.IsDir ? "Folder" : Size(en.Size)) + "  ·  " + When(en.ModifiedUtc))).ToList();
                    DriveEmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    DrivePathLabel.Text = _drivePath == "" ? "Top folder" : _drivePath.Replace("/", "  ›  ");
                    break;
                }
                catch (DriveException) when (_drivePath != "") { _drivePath = DriveStore.Parent(_drivePath); }
                catch (Exception ex) when (ex is DriveException or IOException or UnauthorizedAccessException)
                {
                    ShowDriveMessage("Cannot read the Drive folder: " + ex.Message, Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error);
                    DriveList.ItemsSource = null;
                    break;
                }
            }
        }

        private void DriveBack_Click(object sender, RoutedEventArgs e)
        {
            // Below the top folder Back goes to the parent folder; at the top folder it leaves the
            // Drive page for the home page.
            if (_drivePath != "") { _drivePath = DriveStore.Parent(_drivePath); RefreshDrive(); }
            else { DrivePanel.Visibility = Visibility.Collapsed; HomePanel.Visibility = Visibility.Visible; }
        }

        private void DriveList_ItemClick(object sender, Microsoft.UI.Xaml.Controls.ItemClickEventArgs e)
        {
            // A folder click opens that folder inside the page and closes any old message; only a
            // file click reaches the shell.
            if (e.ClickedItem is not DriveItem it) return;
            if (it.IsDir) { _drivePath = DriveStore.Join(_drivePath, it.Name); DriveMessage.IsOpen = false; RefreshDrive(); return; }
            try
            {
                // The shown path is the current folder joined with the item name, passed through
                // DPhys and _drive.Resolve before it is opened.
                string file = _drive.Resolve(DPhys(DriveStore.Join(_drivePath, it.Name)));
                // An encrypted file is decrypted to a temporary copy, and the copy is opened;
                // the original stays as it is.
                if (FileCrypto.IsEncrypted(file)) file = EncryptedFile.DecryptToTemp(file, _encryption.Resolver);
                // UseShellExecute makes Windows open the file with its associated app; any
                // failure, including a failed decrypt, gives one informational message.
                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            }
            catch (Exception) { ShowDriveMessage("Windows could not open that file.", Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational); }
        }

        private void DriveOpenInExplorer_Click(object sender, RoutedEventArgs e)
        {
            // A DriveException from resolving the path is ignored, so the button does nothing;
            // OpenFolder swallows its own errors.
            try { OpenFolder(_drive.Resolve(DPhys(_drivePath))); }
            catch (DriveException) { }
        }

        // Changing the Drive needs a plan with the Drive option; viewing and
        // restoring stay open.
        private bool DriveWritable()
        {
            // Upload, drop, new folder and rename call this first; Delete and the Bin actions do
            // not.
            if (_plan.Allows("drive")) return true;
            ShowDriveMessage(Services.Plan.PlanGate.Message("drive"), Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
            return false;
        }

        private async void DriveUpload_Click(object sender, RoutedEventArgs e)
        {
            if (!DriveWritable()) return;
            // pick individual files
            var paths = await PickPaths(true, PickerViewMode.List);
            // An empty result from the file picker, including a cancelled one, opens the folder
            // picker as a second try.
            if (paths.Count == 0)
            {
                // nothing chosen: pick folders instead, and add their contents
                paths = await PickPaths(false, PickerViewMode.List);
            }
            // If both pickers return nothing, nothing is imported and no message is shown.
            if (paths.Count != 0) await ImportToDriveAsync(paths);
        }

        private void Drive_DragOver(object sender, DragEventArgs e)
        {
            // Drags that carry no files or folders are left with the default operation, so the
            // drop is not offered.
            if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)) return;
            e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
            e.DragUIOverride.Caption = "Add to Drive";
        }

        private async void Drive_Drop(object sender, DragEventArgs e)
        {
            if (!DriveWritable()) return;
            // The deferral keeps the drop alive across the awaits; the finally completes it even
            // if reading the items or the import throws.
            var def = e.GetDeferral();
            try
            {
                var items = await e.DataView.GetStorageItemsAsync();
                // Items that have no file-system path, such as virtual items, give an empty Path
                // and are dropped before the import.
                await ImportToDriveAsync(items.Select(i => i.Path)
                    .Where(p => !string.IsNullOrEmpty(p)).ToList());
            }
            finally { def.Complete(); }
        }

        private async Task ImportToDriveAsync(List<string> paths)
        {
            DriveBusy.Visibility = Visibility.Visible;
            // The target folder is resolved on the UI thread from _drivePath before the background
            // import starts, so navigating away does not change it.
            string folder = DPhysW(_drivePath);
            try
            {
                // Import runs on a worker thread and returns the number of files added, which the
                // message uses with singular and plural forms.
                int n = await Task.Run(() => _drive.Import(paths, folder));
                ShowDriveMessage(n == 1 ? "Added 1 file." : $"Added {n} files.", Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success);
            }
            catch (Exception ex) when (ex is DriveException or IOException or UnauthorizedAccessException)
            { ShowDriveMessage("Could not add the files: " + ex.Message, Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error); }
            // The busy indicator is hidden and the list reloaded after a success or a handled
            // failure.
            DriveBusy.Visibility = Visibility.Collapsed;
            RefreshDrive();
        }

        // A small dialog with one text box (new folder / rename); null if cancelled.
        private async Task<string?> AskNameAsync(string title, string label, string initial, string ok)
        {
            var box = new Microsoft.UI.Xaml.Controls.TextBox { Header = label, Text = initial };
            box.SelectAll();
            var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = title, XamlRoot = Content.XamlRoot,
                PrimaryButtonText = ok, CloseButtonText = "Cancel",
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
                Content = box,
            };
            return await dialog.ShowAsync() == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary ? box.Text : null;
        }

        private async void DriveNewFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!DriveWritable()) return;
            // A null name means the dialog was cancelled and nothing is created.
            string? name = await AskTextAsync("New folder", "Folder name", "New folder", "Create");
            if (name == null) return;
            try
            {
                // The name is cleaned before the Shared-folder check, so a name that only becomes
                // the fixed name after cleaning is also refused.
                string at = DriveStore.Join(_drivePath, DriveStore.CleanName(name));
                if (DScope.IsFixed(at)) throw new DriveException("That name is used by the Shared folder.", 400);
                _drive.CreateFolder(DPhysW(at));
                DriveMessage.IsOpen = false;
            }
            catch (Exception ex) when (ex is DriveException or IOException or UnauthorizedAccessException)
            { ShowDriveMessage(ex.Message, Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning); }
            // The list is reloaded after both success and failure, so it matches the disk.
            RefreshDrive();
        }

        private async void DriveRename_Click(object sender, RoutedEventArgs e)
        {
            if (!DriveWritable()) return;
            // The button's Tag carries the entry name inside the current folder, which also fills
            // the text box.
            string oldRel = (string)((Microsoft.UI.Xaml.FrameworkElement)sender).Tag;
            string? name = await AskTextAsync("Rename", "New name", oldRel, "Rename");
            // A cancelled dialog or an unchanged name does nothing.
            if (name == null || name == oldRel) return;
            try
            {
                string oldAt = DriveStore.Join(_drivePath, oldRel);
                // (the Shared folder is a configured folder and cannot be renamed)
                if (DScope.IsFixed(oldAt)) throw new DriveException("The Shared folder cannot be renamed.", 400);
                if (DScope.IsFixed(DriveStore.Join(_drivePath, DriveStore.CleanName(name)))) throw new DriveException("That name is used by the Shared folder.", 400);
                string oldReal = DPhysW(oldAt);
                // Rename runs first and DScope.Rebase only after it succeeds, so a failed rename
                // leaves DScope as it was; Rebase is given the same cleaned name.
                _drive.Rename(oldReal, name);
                DScope.Rebase(oldReal, DriveStore.Join(DriveStore.Parent(oldReal), DriveStore.CleanName(name)));
                DriveMessage.IsOpen = false;
            }
            catch (Exception ex) when (ex is DriveException or IOException or UnauthorizedAccessException)
            { ShowDriveMessage(ex.Message, Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning); }
            RefreshDrive();
        }

        private async void DriveDelete_Click(object sender, RoutedEventArgs e)
        {
            string rel = (string)((Microsoft.UI.Xaml.FrameworkElement)sender).Tag;
            // The confirmation states how many days the Bin keeps items, from DriveStore.BinDays;
            // declining leaves everything as it is.
            if (!await ConfirmAsync("Move to Bin?",
                    $"“{rel}” goes to the Bin. You can recover it there for {DriveStore.BinDays} days, then it is deleted for good.",
                    "Move to Bin")) return;
            try
            {
                // The fixed-folder check uses the shown path, before it is turned into a real
                // path.
                if (DScope.IsFixed(DriveStore.Join(_drivePath, rel))) throw new DriveException("The Shared folder cannot be deleted.", 400);
                string real = DPhysW(DriveStore.Join(_drivePath, rel));
                // DScope.Forget runs only after Delete succeeds, with the same real path.
                _drive.Delete(real);
                DScope.Forget(real);
                ShowDriveMessage("“" + rel + "” is in the Bin.", Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success);
            }
            catch (Exception ex) when (ex is DriveException or IOException or UnauthorizedAccessException)
            { ShowDriveMessage(ex.Message, Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning); }
            RefreshDrive();
        }

        // ------------------------------------------------------------------
        // The Bin: deleted Drive files are kept here for 30 days.
        // ------------------------------------------------------------------
        private void DriveOpenBin_Click(object sender, RoutedEventArgs e)
        {
            // Opening the Bin hides the Drive page and closes any message left on the Bin page.
            DrivePanel.Visibility = Visibility.Collapsed;
            BinPanel.Visibility = Visibility.Visible;
            BinMessage.IsOpen = false;
            RefreshBin();
        }

        private void BinBack_Click(object sender, RoutedEventArgs e)
        {
            BinPanel.Visibility = Visibility.Collapsed;
            DrivePanel.Visibility = Visibility.Visible;
            RefreshDrive(); // recovering puts files back in the Drive list
        }

        /// <summary>
        /// Shows text in the Bin page's info bar with the given severity; each call replaces the
        /// previous message.
        /// </summary>
        private void ShowBinMessage(string text, Microsoft.UI.Xaml.Controls.InfoBarSeverity severity)
        {
            BinMessage.Severity = severity;
            BinMessage.Message = text;
            BinMessage.IsOpen = true;
        }

        private void RefreshBin()
        {
            try
            {
                var entries = DScope.Bin(CurrentUserId, CurrentName);
                BinList.ItemsSource = entries.Select(b =>
                {
                    // Days left round up and never go below zero: 2.3 days gives 3, 0.1 gives "1
                    // day left", and an expiry already passed gives 0.
                    int days = Math.Max(0, (int)Math.Ceiling((b.ExpiresUtc - DateTime.UtcNow).TotalDays));
                    // An empty From means the item was deleted from the top folder; deeper paths
                    // are shown with › between the parts.
                    string from = b.From == "" ? "the top folder" : b.From.Replace("/", " › ");
                    return new BinItem(b.Id, b.Name, b.IsDir,
                        $"From {from}  ·  {(b.IsDir ? "Folder" : Size(b.Size))}  ·  Deleted {When(b.DeletedUtc)}  ·  {days} day{(days == 1 ? "" : "s")} left");
                }).ToList();
                // On a read failure the list and empty text are left unchanged and only the error
                // is shown.
                BinEmptyText.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex) when (ex is DriveException or IOException or UnauthorizedAccessException)
            { ShowBinMessage("Cannot read the Bin: " + ex.Message, Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error); }
        }

        private void BinRestore_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string id = (string)((Microsoft.UI.Xaml.FrameworkElement)sender).Tag;
                // CheckBinItem runs before Restore with the current user and name, so Restore is
                // never reached when it throws.
                DScope.CheckBinItem(CurrentUserId, CurrentName, id);
                string virt = _drive.Restore(id);
                // Restore returns a path; DScope.Virtual turns it into the name the user sees, and
                // the raw path is used when it gives null.
                string name = DScope.Virtual(CurrentUserId, CurrentName, virt) ?? virt;
                ShowBinMessage("Recovered to “" + name + "”.", Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success);
            }
            catch (Exception ex) when (ex is DriveException or IOException or UnauthorizedAccessException)
            { ShowBinMessage(ex.Message, Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning); }
            // The Bin is reloaded after both success and failure; the Drive list is refreshed
            // later by BinBack_Click.
            RefreshBin();
        }

        private async void BinDeleteForever_Click(object sender, RoutedEventArgs e)
        {
            string id = (string)((Microsoft.UI.Xaml.FrameworkElement)sender).Tag;
            // The item is checked and deleted only after the user confirms; declining returns
            // before any change.
            if (!await ConfirmAsync("Delete for good?", "This cannot be undone.", "Delete forever")) return;
            try { DScope.CheckBinItem(CurrentUserId, CurrentName, id); _drive.DeleteForever(id); }
            catch (Exception ex) when (ex is DriveException or IOException or UnauthorizedAccessException) { ShowBinMessage(ex.Message, Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning); }
            RefreshBin();
        }

        private async void BinEmpty_Click(object sender, RoutedEventArgs e)
        {
            if (!await ConfirmAsync("Empty the Bin?",
                    "Everything in the Bin is deleted for good. This cannot be undone.", "Empty Bin")) return;
            try
            {
                // EmptyBin returns how many items it deleted, which the message shows with
                // singular and plural forms.
                int n = DScope.EmptyBin(CurrentUserId, CurrentName);
                ShowBinMessage($"Deleted {n} item{(n == 1 ? "" : "s")} for good.", Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success);
            }
            catch (Exception ex) when (ex is DriveException or IOException or UnauthorizedAccessException)
            { ShowBinMessage(ex.Message, Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning); }
            RefreshBin();
        }

        private void OpenPhotos_Click(object sender, RoutedEventArgs e) => OpenProfilePhotos(sender);

        private static void OpenFolder(string folder)
        {
            // create it first, so the open also works on a fresh install (nothing has synced yet)
            try
            {
                // CreateDirectory does nothing if the folder already exists; the path is quoted so
                // folders with spaces open in Explorer.
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
            }
            catch (Exception) { }
        }

        // Storage card ------------------------------------------------------
        private void RefreshStorageCardSoon() { DispatcherQueue.TryEnqueue(RefreshStorageCard); }

        /// <summary>
        /// Fills the storage card from _store's summary; used space is total minus free.
        /// </summary>
        private void RefreshStorageCard()
        {
            RefreshDriveWarning();
            StorageSummary? s = _store?.Summary();
            // No store yet, or a total of zero or less, shows the placeholder; this also keeps the
            // percentage from dividing by zero.
            if (s == null || s.TotalBytes <= 0)
            {
                StorageText.Text = "Storage appears once the client is running.";
                PhotosCountText.Text = "";
                StorageDetail.Text = "";
                StoragePercentText.Text = "";
                StorageBar.Value = 0;
                return;
            }
            long used = s.TotalBytes - s.FreeBytes;
            double pct = 100.0 * used / s.TotalBytes;
            StorageBar.Value = pct;
            // The bar turns to its error style at 90% used; for example 500 GB total with 40 GB
            // free is 92%, shown as "92% used".
            StorageBar.ShowError = pct >= 90;
            StoragePercentText.Text = $"{pct:0}% used";
            // base-2 math, labeled GB, to match Windows Explorer
            StorageText.Text = $"{Gb(s.FreeBytes)} free of {Gb(s.TotalBytes)}";
            StorageDetail.Text = $"WELVALIO-FileSync is using {Gb(s.AppBytes)} for {s.Count:N0} photos and videos.";
            PhotosCountText.Text = $"{s.Count:N0} photos and videos";
        }

        /// <summary>
        /// Reports the free and total space of the volume that holds the folder, or a fixed text if
        /// the volume cannot be read, such as a drive letter that is not connected.
        /// </summary>
        private static string DriveInfoText(string folder)
        {
            try
            {
                // The path is made full first, so a relative folder still gives a root such as
                // C:\.
                var d = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!);
                return $"{Gb(d.AvailableFreeSpace)} free of {Gb(d.TotalSize)} on {d.Name}";
            }
            catch (Exception) { return "This drive is not available right now."; }
        }

        /// <summary>
        /// Divides by 2^40 for TB at or above one binary terabyte, otherwise by 2^30 for GB, with
        /// at most one decimal: 1610612736 bytes is "1.5 GB" and exactly 2^40 is "1 TB".
        /// </summary>
        private static string Gb(long bytes) =>
            bytes >= 1099511627776L ? $"{bytes / 1099511627776.0:0.#} TB" : $"{bytes / 1073741824.0:0.#} GB";

        // Setup: validate the folders, save and start syncing ---------------
        // Every folder this PC keeps on disk, by kind: the photo folders, the
        // backup folders and the Drive.
        private List<(string, string)> ConfiguredFolders()
        {
            // Each entry pairs a label for error messages with the folder path; the main photos
            // folder comes first and the Drive folder last.
            var all = new List<(string, string)> { ("the main photos folder", _settings.PhotosFolder) };
            all.AddRange(_settings.ExtraPhotoFolders.Select(f => ("a photo folder", f)));
            all.AddRange(_settings.BackupFolders.Select(f => ("a backup folder", f)));
            all.Add(("the Drive folder", _settings.DriveFolder)); // the personal Drive
            return all;
        }

        private static bool Overlaps(string a, string b)
        {
            // Both paths are made full and given exactly one trailing backslash, so C:\Photos and
            // C:\Photos2 do not match, while C:\Photos and C:\Photos\2020 do. Equal paths count as
            // overlapping, and case is ignored.
            string x = Path.GetFullPath(a).TrimEnd('\\') + "\\", y = Path.GetFullPath(b).TrimEnd('\\') + "\\";
            return x.StartsWith(y, StringComparison.OrdinalIgnoreCase) ||
                   y.StartsWith(x, StringComparison.OrdinalIgnoreCase);
        }

        // The new path must be nobody's folder yet (replacing == the path it
        // replaces, so changing one folder and keeping the others works).
        private bool CheckNewFolder(string path, string? replacing = null)
        {
            // The first overlapping folder found wins, and its label and path go into the setup
            // error.
            foreach ((string label, string current) in ConfiguredFolders())
            {
                // Skipping uses an exact string match against the path being replaced, so a
                // differently written form of the same path is not skipped.
                if (replacing != null && current == replacing) continue;
                if (!Overlaps(path, current)) continue;
                SetupError.Message = $"That folder is the same as, or inside, {label} ({current}). Pick a separate folder.";
                SetupError.IsOpen = true;
                return false;
            }
            // On success any earlier setup error is closed.
            SetupError.IsOpen = false;
            return true;
        }

        // Setup steps -------------------------------------------------------
        // Two quick questions. Each is asked once, while setting up.
        private async Task AskTrayClipboardAsync()
        {
            // Asks whether to show the tray clipboard when something is copied.
            var dlg = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = "Show tray clipboard if I copy things?",
                Content = Calm("Copy things and you will be able to send them to your other signed-in devices."),
                PrimaryButtonText = "Yes",
                SecondaryButtonText = "No",
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot,
            };
            var result = await dlg.ShowAsync();
            // The question is marked as answered whatever the result; "No" or closing the dialog
            // turns sharing off.
            _settings.ClipboardSharingKnown = true;
            _settings.ClipboardSharingEnabled = result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary;
        }

        private async Task AskOpenAutomaticallyAsync()
        {
            var dlg = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = "Load WELVALIO-FileSync when my PC starts?",
                Content = Calm("It is quieter about it, too."),
                PrimaryButtonText = "Yes",
                SecondaryButtonText = "No",
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot,
            };
            // As with the clipboard question, any result other than "Yes" means no, and the
            // question counts as answered.
            var result = await dlg.ShowAsync();
            _settings.OpenAutomaticallyKnown = true;
            bool yes = result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary;
            _settings.OpenAutomaticallyEnabled = yes;
            AutoStart.Set(yes); // written to the registry right away
        }

        private async void SetupContinue_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while _busy is set.
            if (_busy) return;
            var all = ConfiguredFolders();
            try
            {
                // Every configured folder and every space folder is tested before anything is
                // saved.
                foreach (string pth in all.Select(f => f.Item2).Concat(_settings.SpaceFolders()))
                {
                    // A folder on a drive that is not connected is saved untested, and only a
                    // warning is logged.
                    if (!DriveConnected(pth))
                    {
                        AppLog.Warn("setup", "Saved without testing " + pth + ": its drive is not connected");
                        continue;
                    }
                    // Each folder is created if needed and gets a small file written and deleted;
                    // any failure shows the message and returns before saving.
                    Directory.CreateDirectory(pth);
                    string probe = Path.Combine(pth, ".filesync-write-test"); // proves it is writable
                    File.WriteAllText(probe, "ok"); File.Delete(probe);
                }
            }
            catch (Exception ex)
            { SetupError.Message = "Cannot use one of the folders: " + ex.Message; SetupError.IsOpen = true; return; }

            // The two questions are asked only on the first setup; later runs just save.
            if (!_settings.SetupDone)
            {
                await MaybeOfferTrayClickAsync();
                await AskOpenAutomaticallyAsync();
            }
            _settings.SetupDone = true;
            _settings.Save();

            // The server is stopped and _store cleared after saving, so the next refresh binds to
            // the saved folders.
            await _server.StopAsync(); _store = null;  // rebind on the new photos folder
            _reconciled = false;   // and reconcile once against that folder
            ShowHome();
        }

        // Status + pairing --------------------------------------------------
        private async Task RefreshAsync()
        {
            // Runs on each status tick: starts the background work, then sends the heartbeat and
            // applies its results.
            UpdateTierBadge();
            RefreshDriveWarning();
            // These background tasks are not awaited, and their failures are not seen here.
            _ = Task.Run(() => _library?.Tick()); // new backup folders come in

            _ = Task.Run(() => ProfileStore.EnsureOwner(_settings));
            // The store is read once into a local, so SyncBackups runs on the store seen now even
            // if setup clears _store meanwhile.
            PhotoStore? photos = _store;
            if (photos != null) _ = Task.Run(photos.SyncBackups);
            if (_store != null) StartWatchers();
            try
            {
                // The heartbeat returns the paired devices; replica info, peers and pairing ticks
                // are read from _api after it succeeds.
                List<PairedDevice> devices = await _api.HeartbeatAsync();
                ApplyReplicaInfo(_api.LastReplica);
                TrustedPhones.UpdatePeers(_api.LastPeers);
                _pair.TickAsync(IsCopy, _api.LastPeers);
                // Recovery is logged only when a flag shows an earlier failure, then both flags
                // are cleared.
                if (_serverUnreachable) AppLog.Info("website", "The website is reachable again");
                if (_planRefusal) AppLog.Info("plan", "This PC's location has a place again; it is online on the website");
                _serverUnreachable = false;
                _planRefusal = false;
                // Signed in and connected: this PC offers itself as a remote-desktop host (once).
                StartRemoteDesktop();

                // the trust list always follows the website
                int before = TrustedPhones.Count;
                // The count is taken before and after the update, so a change in paired phones is
                // logged once with both numbers.
                TrustedPhones.Update(devices);
                PairingGuard.ConfirmedByHeartbeat(devices.Select(p => p.Id));
                PairedPhonesCache.Save(devices);
                if (TrustedPhones.Count != before)
                    AppLog.Info("pairing", $"Paired phones: {before} -> {TrustedPhones.Count}");
                RememberChatPeople();
                EncryptionSyncNow();
                // Reconcile runs once per bound store; setup resets _reconciled after clearing
                // _store.
                if (_store != null && !_reconciled)
                {
                    _reconciled = true;
                    var online = devices.Where(p => p.Type == "android").ToList();
                    // A legacy owner folder is passed only when exactly one paired Android device
                    // is listed; otherwise Reconcile gets null.
                    string? legacyOwner = online.Count == 1
                        ? TrustedPhones.Info(online[0].Id)?.Folder : null;
                    // The store is copied to a local so the worker keeps using this instance even
                    // if _store is cleared later.
                    var store = _store;
                    // Off the UI thread
                    _ = Task.Run(() => store.Reconcile(legacyOwner));
                }
                // This list is what HideQrIfPhoneJoined compares against the phones seen when the
                // QR code was shown.
                _pairedPhones = devices.Where(p => p.Type == "android").ToList();
                HideQrIfPhoneJoined();
                ShowPhones();
                NoPhonesText.Visibility = devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                StatusText.Text = $"This PC: {_settings.DeviceName}  ·  Online";
                _tray.SetText($"WELVALIO-FileSync - online - {devices.Count} phone(s) paired");
                RefreshStorageCard();
            }
            catch (DeviceRemovedException)
            {
                // Removal from the account clears the saved login and returns to the sign-in page
                // with an explanation.
                AppLog.Warn("login", "This PC was removed from the account on the website; signing out");
                _settings.ClearLogin(); ShowLogin();
                ShowLoginError("This PC was removed from your account. Sign in again to re-link it.");
            }
            catch (ApiException ex) when (ex.Code == "offline")
            {
                // Offline mode shows its own status, and a plan check is started only when due and
                // none is running.
                StatusText.Text = $"This PC: {_settings.DeviceName}  ·  Offline mode";
                // Offline mode still keeps the plan limits; the check runs only when it is due
                if (_plan.CheckDue() && !_planChecking) _ = CheckPlanAsync();
            }
            catch (ApiException ex) when (ex.Code == "upgrade_required")
            {
                // the plan allows fewer PC locations online than this PC is counted in:
                // this location keeps running on this Wi-Fi only
                if (!_planRefusal) AppLog.Warn("plan", ex.Message);
                // The plan refusal is logged only on the first refusal; clearing
                // _serverUnreachable makes this the only reported state.
                _planRefusal = true;
                _serverUnreachable = false;
                StatusText.Text = $"This PC: {_settings.DeviceName}  ·  On this Wi-Fi only: your plan allows fewer PC locations online at once";
                _tray.SetText("WELVALIO-FileSync - this location is over your plan's limit of PC locations");
            }
            catch (ApiException ex)
            {
                // The general ApiException catch comes after the filtered ones, so only other
                // error codes reach it, and the warning is logged only on the first failure in a
                // row.
                if (!_serverUnreachable) AppLog.Warn("website", "Cannot reach the website: " + ex.Message);
                _serverUnreachable = true;
                StatusText.Text = $"This PC: {_settings.DeviceName}  ·  Offline (cannot reach server)";
            }
        }

        /// <summary>
        /// _planChecking is set for the whole call and cleared in finally, so RefreshAsync never
        /// starts a second check while one runs.
        /// </summary>
        private async Task CheckPlanAsync()
        {
            _planChecking = true;
            // A removed-device error is ignored here; other API errors are logged as warnings.
            try { await _api.PlanAsync(); AppLog.Info("plan", "Checked the plan with the website (Offline mode)"); }
            catch (DeviceRemovedException) { }
            catch (ApiException ex) { AppLog.Warn("plan", "Could not check the plan: " + ex.Message); }
            finally { _planChecking = false; }
        }

        private async void SignOutButton_Click(object sender, RoutedEventArgs e)
        {
            // Remote-desktop sign-out errors are ignored, so the local sign-out below always runs.
            if (_remoteDesktop != null)
            {
                try { await _remoteDesktop.SignOutAsync(); }
                catch (Exception) { }
            }

            _settings.ClearLogin(); ShowLogin();
        }

        // Pairing -----------------------------------------------------------
        // A phone scanned the code: it joined us on the server
        private void HideQrIfPhoneJoined()
        {
            // Only acts while the QR code is shown.
            if (QrBox.Visibility != Visibility.Visible) return;
            // A phone counts as new when its id is not in the set saved when the code was shown;
            // any such phone hides the code.
            if (!_pairedPhones.Any(p => !_phonesWhenQrShown.Contains(p.Id))) return;
            _countdown.Stop();
            QrBox.Visibility = Visibility.Collapsed;
            QrImage.Source = null;
            QrCountdown.Text = "Phone paired.";
            AppLog.Info("pairing", "A phone scanned the QR code; the code was hidden");
        }

        private void UpdateCountdown()
        {
            // Called for each countdown tick; time left is measured against the stored UTC expiry.
            TimeSpan left = _qrExpires - DateTime.UtcNow;
            if (left <= TimeSpan.Zero)
            {
                _countdown.Stop();
                QrBox.Visibility = Visibility.Collapsed;
                QrCountdown.Text = "Code expired. Show a new one.";
                return;
            }
            // Only the minutes part and the seconds are shown, so 2 minutes 5 seconds reads
            // "Expires in 2:05".
            QrCountdown.Text = $"Expires in {left.Minutes}:{left.Seconds:D2}";
            // The website is asked at most once every 5 seconds.
            _ = RefreshPairedSoon();
        }

        private async Task RefreshPairedSoon()
        {
            // The time is stored before awaiting, so ticks during a slow heartbeat are also
            // skipped.
            if ((DateTime.UtcNow - _lastQuickCheck).TotalSeconds < 5) return;
            _lastQuickCheck = DateTime.UtcNow;
            await RefreshAsync();
        }
    }
}
