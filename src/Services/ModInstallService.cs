/*
 * Installs, relocates and removes game mods on disk, and points each game at the active mod.
 * InstallAsync picks a platform and root folder, then replaces the mod's folder with an unpacked
 * zip, a copied folder or a single file. For IsHaloWars1 store installs it then moves that folder
 * under StoreLocalState, and for IsHaloWars2 mods it copies the newest xml/pkg pair into the GTS
 * folder. IsHaloWars1 mods are activated through a plain-text manifest holding their data path, at
 * the location ResolveManifestPath picks from platform or install location. RemoveInstall deletes
 * the folder, retrying hard cases with attribute resets, and then resets whichever game pointer
 * still refers to the mod.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Haruspis;
using Haruspis.Models;
using Serilog;

namespace Haruspis.Services
{
    /// <summary>
    /// Holds no instance fields; every path is static, so separate instances act on the same
    /// folders and manifests.
    /// </summary>
    public class ModInstallService
    {
        /// <summary>
        /// Serilog logger tagged with this class as its source context.
        /// </summary>
        private static readonly ILogger Logger = Log.ForContext<ModInstallService>();
        /// <summary>
        /// File name shared by both manifest locations; the manifest body is only a folder path,
        /// with no other format.
        /// </summary>
        private const string ManifestFileName = "ModManifest.txt";
        /// <summary>
        /// Store data folder used three ways: default install root when the platform names a store,
        /// destination that IsHaloWars1 store mods are moved into, and folder that holds the store
        /// manifest.
        /// </summary>
        internal static readonly string StoreLocalState = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Packages",
            "Microsoft.BulldogThreshold_8wekyb3d8bbwe",
            "LocalState");
        /// <summary>
        /// Folder the game reads IsHaloWars2 packages from; ApplyHaloWars2Package empties its
        /// top-level files and drops one xml and one pkg here, while RestoreHaloWars2Defaults only
        /// empties it.
        /// </summary>
        private static readonly string HaloWars2GtsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Packages",
            "Microsoft.HoganThreshold_8wekyb3d8bbwe",
            "LocalState",
            "GTS",
            "1_11_2931_2_active");
        private static readonly string HaloWars2BackupPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Haruspis",
            "HaloWars2",
            "Backup");
        /// <summary>
        /// Root of the built-in fallback mod that EnsureHiddenHw1Mod creates and points the
        /// manifest at.
        /// </summary>
        internal static readonly string HiddenHw1ModRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Haruspis",
            "Hidden",
            ".haruspis");
        /// <summary>
        /// Manifest location for every platform that IsStorePlatform rejects, when the install root
        /// is not under StoreLocalState.
        /// </summary>
        private static readonly string DefaultManifestPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Halo Wars",
            ManifestFileName);

        /// <summary>
        /// Deletes the mod's folder, then any parent left empty, then resets the game's pointer: an
        /// IsHaloWars1 mod clears the manifest only if it names this mod, and an IsHaloWars2 mod
        /// empties the GTS folder. A blank or missing InstallPath skips the deletes but still runs
        /// the pointer reset. Failures inside the delete and reset helpers are logged or swallowed,
        /// not thrown.
        /// </summary>
        public void RemoveInstall(ModEntry mod)
        {
            // Case-insensitive set, so paths that differ only in letter case count as one folder;
            // here it holds at most InstallPath.
            var folderCandidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(mod.InstallPath))
            {
                folderCandidates.Add(mod.InstallPath);
            }

            // Materialised before deleting, so the parent pass below still knows which folders
            // existed after they are gone.
            var existingFolders = folderCandidates.Where(Directory.Exists).ToList();

            foreach (var folder in existingFolders)
            {
                Logger.Information("Removing installed mod folder for {ModName} at {Path}", mod.Name, folder);
                DeleteDirectoryAggressive(folder, mod.Name);
            }

            // clean up any empty parent folders we created (e.g., orphaned mods root folder)
            foreach (var folder in existingFolders)
            {
                // Runs after every delete, so a parent that held only these folders is empty by
                // now; a folder whose delete failed keeps its parent non-empty, and the parent
                // stays.
                TryDeleteIfEmpty(Directory.GetParent(folder)?.FullName);
            }

            // Checked before the IsHaloWars2 test, so a Game string containing both digits is
            // handled as IsHaloWars1.
            if (IsHaloWars1(mod))
            {
                ClearManifestIfMatches(mod);
            }
            else if (IsHaloWars2(mod))
            {
                RestoreHaloWars2Defaults();
            }
        }

        /// <summary>
        /// Returns the folder the mod finally lives in: installRoot plus the sanitized name, or,
        /// for an IsHaloWars1 mod on a store platform, the matching folder under StoreLocalState.
        /// progress receives percentages from 0 to 100 and ends on 100. Any existing folder of that
        /// name is deleted before unpacking, so a reinstall replaces rather than merges, and on a
        /// later failure the outer catch deletes the new folder too.
        /// </summary>
        public async Task<string> InstallAsync(ModEntry mod, string downloadedPath, string modsRoot, string platformPreference, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(downloadedPath))
            {
                throw new InvalidOperationException("Download path is missing.");
            }

            var platform = ResolvePlatform(mod, platformPreference);
            // A non-blank modsRoot always wins over the platform-based default.
            var installRoot = ResolveInstallRoot(platform, modsRoot);
            Logger.Information("Resolved install root {InstallRoot} for {ModName} ({ModId}) with platform {Platform}", installRoot, mod.Name, mod.Id, platform);
            Directory.CreateDirectory(installRoot);

            // Example on Windows: installRoot D:\Mods and name "Big: Mod" give D:\Mods\Big_ Mod; a
            // blank name falls back to the Id.
            var targetFolder = Path.Combine(installRoot, Sanitize(mod.Name, mod.Id));

            DeleteDirectorySafe(targetFolder);

            // Only a downloaded file is cleaned up afterwards; a directory source or a path that
            // does not exist is never deleted.
            var shouldDeleteDownload = File.Exists(downloadedPath);
            try
            {
                // The extension match ignores case, so .ZIP also counts; any other file goes to
                // the single-file branch.
                if (File.Exists(downloadedPath) && Path.GetExtension(downloadedPath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Information("Extracting archive {Archive} into {TargetFolder}", downloadedPath, targetFolder);
                    try
                    {
                        // Extraction is synchronous, so it runs on the thread pool; the token is
                        // checked per entry and per buffer inside it.
                        await Task.Run(() => ExtractArchive(downloadedPath, targetFolder, progress, cancellationToken), cancellationToken).ConfigureAwait(false);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        throw new InvalidOperationException("Haruspis does not have permission to unpack this mod. Check your mods folder permissions or choose a different folder.");
                    }
                    catch (InvalidDataException ex)
                    {
                        // ExtractArchive's own check for entries that leave the destination also
                        // throws InvalidDataException, so that case reports this same
                        // corrupted-archive message.
                        throw new InvalidOperationException("Downloaded zip archive is invalid or corrupted. Please re-download and try again.", ex);
                    }
                }
                else if (Directory.Exists(downloadedPath))
                {
                    // The source folder is copied, not moved, so it stays where it is.
                    shouldDeleteDownload = false;
                    Logger.Information("Replacing {TargetFolder} with contents of {Source}", targetFolder, downloadedPath);
                    DeleteDirectorySafe(targetFolder);
                    // CopyDirectory reports no progress; the final Report(100) below covers this
                    // branch.
                    CopyDirectory(downloadedPath, targetFolder);
                }
                else
                {
                    // A non-zip file is stored inside the mod folder under its own name, for
                    // example D:\Downloads\mod.pkg becomes <target>\mod.pkg.
                    Directory.CreateDirectory(targetFolder);
                    var fileName = Path.GetFileName(downloadedPath);
                    if (!string.IsNullOrWhiteSpace(fileName))
                    {
                        var destination = Path.Combine(targetFolder, fileName);
                        Logger.Information("Copying downloaded file {Source} to {Destination}", downloadedPath, destination);
                        try
                        {
                            await CopyFileAsync(downloadedPath, destination, progress, cancellationToken).ConfigureAwait(false);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            throw new InvalidOperationException("Haruspis does not have permission to write into the mods folder. Check folder permissions or choose a different folder.");
                        }
                    }
                    else
                    {
                        // A path ending in a separator has no file name, which leaves an empty
                        // folder with progress at 100.
                        progress?.Report(100);
                    }
                }

                // Points at the ModData subfolder when the unpacked content has one, else at the
                // folder itself.
                var sourcePath = ResolveModDataPath(targetFolder);

                if (IsHaloWars1(mod))
                {
                    if (IsStorePlatform(platform))
                    {
                        // The folder may move here, so the returned path replaces targetFolder for
                        // the catch block, the return value and the ModData lookup.
                        targetFolder = EnsureHaloWars1StoreLocation(mod, targetFolder, platform);
                        sourcePath = ResolveModDataPath(targetFolder);
                    }
                }
                else if (IsHaloWars2(mod))
                {
                    Logger.Information("Applying Halo Wars 2 package for {ModName} from {Source}", mod.Name, sourcePath);
                    // A missing source or package is logged and skipped inside, so such an install
                    // still succeeds with the GTS folder untouched.
                    ApplyHaloWars2Package(sourcePath);
                }
            }
            catch
            {
                // A failed unpack or copy takes its partial folder with it; the old copy is already gone.
                DeleteDirectorySafe(targetFolder);
                throw;
            }

            // Every successful path ends with a 100 report, even if a helper already sent one.
            progress?.Report(100);

            // Deleting the download only after success keeps it available for a retry when
            // unpacking fails.
            if (shouldDeleteDownload && File.Exists(downloadedPath))
            {
                try
                {
                    File.Delete(downloadedPath);
                }
                catch
                {
                    Logger.Warning("Failed to delete source archive {Archive}", downloadedPath);
                }
            }

            return targetFolder;
        }

        /// <summary>
        /// Streams the file in 512 KiB chunks and reports progress only when it has grown by at
        /// least half a point since the last report. For a 10 MiB file each chunk adds 5%, giving
        /// reports at 5, 10, and so on up to 100. Both streams are disposed when the method ends,
        /// including on cancellation.
        /// </summary>
        private static async Task CopyFileAsync(string source, string destination, IProgress<double>? progress, CancellationToken cancellationToken)
        {
            await using var sourceStream = File.OpenRead(source);
            await using var destStream = File.Create(destination);

            var totalBytes = sourceStream.Length;
            // An empty source still leaves an empty destination, because File.Create already ran.
            if (totalBytes == 0)
            {
                progress?.Report(100);
                return;
            }

            var buffer = new byte[1024 * 512];
            long processed = 0;
            double lastReported = 0;

            int read;
            while ((read = await sourceStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
            {
                await destStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                processed += read;
                // Math.Min caps the value at 100 should more bytes arrive than Length reported at
                // open.
                var percent = Math.Min(100d, processed / (double)totalBytes * 100d);
                if (percent - lastReported >= 0.5)
                {
                    progress?.Report(percent);
                    lastReported = percent;
                }
            }
        }

        /// <summary>
        /// Unpacks every named entry under destination and rejects any entry whose full path leaves
        /// it, for example a FullName of ../x.txt. Progress is measured over the sum of
        /// uncompressed entry lengths, so one percentage runs across the whole archive instead of
        /// restarting per file. Existing files are overwritten, since File.Create truncates.
        /// </summary>
        private static void ExtractArchive(string zipPath, string destination, IProgress<double>? progress, CancellationToken cancellationToken)
        {
            using var archive = ZipFile.OpenRead(zipPath);
            Directory.CreateDirectory(destination);
            // The separator keeps a sibling folder that shares the name's prefix outside the root.
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination)) + Path.DirectorySeparatorChar;

            // Entries with a blank FullName are dropped from both the copy and the byte total.
            var entries = archive.Entries.Where(e => !string.IsNullOrWhiteSpace(e.FullName)).ToList();
            var total = entries.Sum(e => e.Length);
            // With zero total bytes the loop is skipped, so an archive of only folders or empty
            // files leaves just the empty destination.
            if (total == 0)
            {
                progress?.Report(100);
                return;
            }

            long processed = 0;
            double lastReported = 0;

            foreach (var entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var combined = Path.Combine(destination, entry.FullName);
                var resolved = Path.GetFullPath(combined);
                // A mismatch throws before anything is written for this entry and stops the whole
                // extraction; entries already written stay until InstallAsync deletes the folder.
                if (!resolved.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Zip entry targets a path outside the destination.");
                }

                // Directory entries such as folder/ create their folder here, and file entries get
                // their parent folder created first.
                var dir = Path.GetDirectoryName(combined);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Directory entries have an empty Name and are never opened.
                if (!string.IsNullOrEmpty(entry.Name))
                {
                    using var stream = entry.Open();
                    using var destStream = File.Create(combined);
                    // processed and lastReported are passed by ref so the running totals carry
                    // over from one entry to the next.
                    CopyStreamWithProgress(stream, destStream, ref processed, total, ref lastReported, progress, cancellationToken);
                }
            }

            progress?.Report(100);
        }

        /// <summary>
        /// Copies files first, then subfolders recursively, overwriting files already at the
        /// destination and reporting no progress; a missing source throws
        /// DirectoryNotFoundException.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destinationDir)
        {
            var di = new DirectoryInfo(sourceDir);
            if (!di.Exists)
            {
                throw new DirectoryNotFoundException("Source directory not found: " + sourceDir);
            }

            Directory.CreateDirectory(destinationDir);

            foreach (var file in di.GetFiles())
            {
                var targetFile = Path.Combine(destinationDir, file.Name);
                file.CopyTo(targetFile, overwrite: true);
            }

            foreach (var directory in di.GetDirectories())
            {
                var newDestinationDir = Path.Combine(destinationDir, directory.Name);
                CopyDirectory(directory.FullName, newDestinationDir);
            }
        }

        /// <summary>
        /// Synchronous version of the CopyFileAsync loop, used for zip entries; it updates the
        /// caller's counters in place, and the same 0.5-point threshold limits how often progress
        /// is reported.
        /// </summary>
        private static void CopyStreamWithProgress(Stream source, Stream destination, ref long processed, long total, ref double lastReported, IProgress<double>? progress, CancellationToken cancellationToken)
        {
            var buffer = new byte[1024 * 512];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                destination.Write(buffer, 0, read);
                processed += read;
                // total is above zero here, because ExtractArchive returns early when it is zero.
                var percent = Math.Min(100d, processed / (double)total * 100d);
                if (percent - lastReported >= 0.5)
                {
                    progress?.Report(percent);
                    lastReported = percent;
                }
            }
        }

        /// <summary>
        /// Re-points the manifest at an installed IsHaloWars1 mod. On a store platform the folder
        /// is first moved under StoreLocalState, and the new location is written back into
        /// mod.InstallPath. With a blank or missing InstallPath nothing is written and the manifest
        /// keeps whatever it held; other games return at once.
        /// </summary>
        public void EnsureManifest(ModEntry mod, string platform)
        {
            if (!IsHaloWars1(mod))
            {
                return;
            }

            var installPath = !string.IsNullOrWhiteSpace(mod.InstallPath) && Directory.Exists(mod.InstallPath)
                ? mod.InstallPath
                : string.Empty;

            if (!string.IsNullOrWhiteSpace(installPath))
            {
                installPath = EnsureHaloWars1StoreLocation(mod, installPath, platform);
                mod.InstallPath = installPath;
            }

            // ResolveModDataPath never returns blank for a non-blank root, so this check only
            // filters out the no-install case.
            var sourcePath = !string.IsNullOrWhiteSpace(installPath) ? ResolveModDataPath(installPath) : string.Empty;
            if (!string.IsNullOrWhiteSpace(sourcePath))
            {
                // The manifest location is judged from the possibly moved path, so a store install
                // resolves to the store manifest even with a blank platform.
                var manifestPath = ResolveManifestPath(installPath, platform);
                WriteManifest(sourcePath, manifestPath);
            }
        }

        /// <summary>
        /// Snapshots the manifest at the location ResolveManifestPath picks; a missing or
        /// unreadable file gives Existed false with empty Content.
        /// </summary>
        public ManifestState CaptureManifestState(string platform, string? installPath = null)
        {
            var path = ResolveManifestPath(installPath, platform);
            try
            {
                if (File.Exists(path))
                {
                    var content = File.ReadAllText(path);
                    return new ManifestState(path, content, true);
                }
            }
            catch
            {
                // ignore and treat as non-existent
            }

            return new ManifestState(path, string.Empty, false);
        }

        /// <summary>
        /// Uses only state.Path from the snapshot: the file is recreated empty, with its folder if
        /// needed. Failures are logged and not thrown, and a null state does nothing.
        /// </summary>
        public void RestoreManifestState(ManifestState? state)
        {
            if (state == null)
            {
                return;
            }

            try
            {
                var dir = Path.GetDirectoryName(state.Path);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // We intentionally clear instead of restoring the foreign mod's path
                // to avoid leaving Halo Wars 1 pointing to missing content.
                File.WriteAllText(state.Path, string.Empty);
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Failed to restore Halo Wars 1 manifest at {ManifestPath}", state.Path);
            }
        }

        /// <summary>
        /// Re-applies an installed IsHaloWars2 mod's package to the GTS folder; other games, and
        /// mods without an existing InstallPath, are ignored.
        /// </summary>
        public void ApplyHaloWars2Package(ModEntry mod)
        {
            if (!IsHaloWars2(mod))
            {
                return;
            }

            var sourcePath = !string.IsNullOrWhiteSpace(mod.InstallPath) && Directory.Exists(mod.InstallPath)
                ? ResolveModDataPath(mod.InstallPath)
                : string.Empty;

            if (!string.IsNullOrWhiteSpace(sourcePath))
            {
                ApplyHaloWars2Package(sourcePath);
            }
        }

        /// <summary>
        /// The entry's own Platform wins; for example Platform "" with preference "Store" gives
        /// "Store".
        /// </summary>
        private static string ResolvePlatform(ModEntry mod, string platformPreference)
        {
            if (!string.IsNullOrWhiteSpace(mod.Platform))
            {
                return mod.Platform;
            }

            return platformPreference;
        }

        /// <summary>
        /// A non-blank modsRoot is always used as is. Otherwise a platform containing "store" gets
        /// StoreLocalState, and any other platform gets modsRoot back unchanged.
        /// </summary>
        private static string ResolveInstallRoot(string platform, string modsRoot)
        {
            if (!string.IsNullOrWhiteSpace(modsRoot))
            {
                return modsRoot;
            }

            if (!string.IsNullOrWhiteSpace(platform) && platform.Contains("store", StringComparison.OrdinalIgnoreCase))
            {
                return StoreLocalState;
            }

            return modsRoot;
        }

        /// <summary>
        /// Gives the folder an IsHaloWars1 store mod must live in, StoreLocalState plus the
        /// sanitized name, moving the current folder there when needed; for non-store platforms
        /// currentPath comes back unchanged. When currentPath is blank, already the target, or
        /// missing, the target path is returned without touching the disk, so the result may not
        /// exist yet.
        /// </summary>
        private static string EnsureHaloWars1StoreLocation(ModEntry mod, string currentPath, string? platform = null)
        {
            if (!IsStorePlatform(platform))
            {
                return currentPath;
            }
            var desiredPath = Path.Combine(StoreLocalState, Sanitize(mod.Name, mod.Id));
            var normalizedCurrent = SafeFullPath(currentPath);
            var normalizedDesired = SafeFullPath(desiredPath);

            if (string.IsNullOrWhiteSpace(normalizedCurrent) || normalizedCurrent.Equals(normalizedDesired, StringComparison.OrdinalIgnoreCase))
            {
                return desiredPath;
            }

            if (!Directory.Exists(currentPath))
            {
                return desiredPath;
            }

            Logger.Information("Moving Halo Wars 1 store mod {ModName} from {Source} to {Destination}", mod.Name, currentPath, desiredPath);
            // Cleared first because Directory.Move fails when the destination already exists; this
            // discards any older copy at the target.
            DeleteDirectorySafe(desiredPath);
            Directory.CreateDirectory(StoreLocalState);

            try
            {
                // Directory.Move cannot cross volumes, so a mods folder on another drive lands in
                // the copy-and-delete fallback below.
                Directory.Move(currentPath, desiredPath);
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Failed to move Halo Wars 1 store mod {ModName}; falling back to copy", mod.Name);
                CopyDirectory(currentPath, desiredPath);
                // The source is removed only after the copy completes; if the copy throws, the
                // exception propagates with the source still in place.
                DeleteDirectorySafe(currentPath);
            }

            return desiredPath;
        }

        /// <summary>
        /// Moves any existing target to backupFolder, moves staging into place, then deletes the
        /// backup. On any exception it deletes whatever sits at targetFolder, moves the backup back
        /// if it exists, and rethrows.
        /// </summary>
        private static void ReplaceWithStaging(string stagingFolder, string targetFolder, string backupFolder)
        {
            try
            {
                // A leftover backup would make the move into backupFolder fail, so it is removed
                // first.
                DeleteDirectorySafe(backupFolder);

                if (Directory.Exists(targetFolder))
                {
                    Logger.Debug("Backing up existing mod folder {Target} to {Backup}", targetFolder, backupFolder);
                    Directory.Move(targetFolder, backupFolder);
                }

                Directory.Move(stagingFolder, targetFolder);

                DeleteDirectorySafe(backupFolder);
            }
            catch
            {
                DeleteDirectorySafe(targetFolder);
                if (Directory.Exists(backupFolder))
                {
                    Directory.Move(backupFolder, targetFolder);
                }
                throw;
            }
        }

        /// <summary>
        /// True when Game contains the character 1 anywhere, for example "HW1"; RemoveInstall and
        /// InstallAsync test this before IsHaloWars2.
        /// </summary>
        private static bool IsHaloWars1(ModEntry mod) => mod.Game.IndexOf("1", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Same substring test as IsHaloWars1, on the character 2.
        /// </summary>
        private static bool IsHaloWars2(ModEntry mod) => mod.Game.IndexOf("2", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Example: D:\Mods\X with a ModData folder gives D:\Mods\X\ModData; without one it gives
        /// D:\Mods\X.
        /// </summary>
        private static string ResolveModDataPath(string root)
        {
            var modData = Path.Combine(root, "ModData");
            return Directory.Exists(modData) ? modData : root;
        }

        /// <summary>
        /// The manifest's whole content is the data folder path, written without a trailing newline
        /// and replacing anything there before; the folder is created first so a missing directory
        /// does not stop the write.
        /// </summary>
        private static void WriteManifest(string modDataPath, string manifestPath)
        {
            var manifestDir = Path.GetDirectoryName(manifestPath);
            if (!string.IsNullOrWhiteSpace(manifestDir))
            {
                Directory.CreateDirectory(manifestDir);
            }

            File.WriteAllText(manifestPath, modDataPath);
        }

        /// <summary>
        /// Empties the manifest rather than deleting it, leaving a present but blank file; unlike
        /// RestoreManifestState, write failures throw.
        /// </summary>
        public void ClearManifest(string platform, string? installPath = null)
        {
            var manifestPath = ResolveManifestPath(installPath, platform);
            var manifestDir = Path.GetDirectoryName(manifestPath);
            if (!string.IsNullOrWhiteSpace(manifestDir))
            {
                Directory.CreateDirectory(manifestDir);
            }

            File.WriteAllText(manifestPath, string.Empty);
        }

        /// <summary>
        /// Empties the top-level files of the GTS folder, logging instead of throwing on failure.
        /// </summary>
        public void RestoreHaloWars2Defaults()
        {
            try
            {
                Logger.Information("Clearing Halo Wars 2 GTS folder for vanilla launch");
                ClearHaloWars2Directory();
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Failed to restore Halo Wars 2 defaults");
            }
        }

        /// <summary>
        /// Finds the first folder under sourceRoot that holds both an xml and a pkg file, empties
        /// the GTS folder, then copies the most recently written xml and pkg from that folder only,
        /// keeping their file names. With no such folder the GTS folder is left as it was.
        /// </summary>
        private static void ApplyHaloWars2Package(string sourceRoot)
        {
            if (!Directory.Exists(sourceRoot))
            {
                Logger.Warning("Halo Wars 2 apply skipped; source root missing: {SourceRoot}", sourceRoot);
                return;
            }

            var packageDir = FindHaloWars2PackageDirectory(sourceRoot);
            if (string.IsNullOrWhiteSpace(packageDir))
            {
                Logger.Warning("Halo Wars 2 apply skipped; no pkg/xml pair found under {Source}", sourceRoot);
                return;
            }

            Logger.Information("Applying Halo Wars 2 package from {PackageDir}", packageDir);

            // Emptying first means files from a previously applied package never stay next to the
            // new pair.
            ClearHaloWars2Directory();
            Directory.CreateDirectory(HaloWars2GtsPath);

            // If several xml files exist, the one with the newest last write time wins and the
            // others are ignored; the pkg pick below works the same way.
            var xml = Directory.EnumerateFiles(packageDir, "*.xml", SearchOption.TopDirectoryOnly)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
            if (xml != null)
            {
                CopyHaloWars2File(Path.Combine(HaloWars2GtsPath, Path.GetFileName(xml)), xml);
            }

            var pkg = Directory.EnumerateFiles(packageDir, "*.pkg", SearchOption.TopDirectoryOnly)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
            if (pkg != null)
            {
                CopyHaloWars2File(Path.Combine(HaloWars2GtsPath, Path.GetFileName(pkg)), pkg);
            }
        }

        /// <summary>
        /// Deletes only top-level files and leaves subfolders. CreateDirectory lets the enumeration
        /// run when the folder does not exist yet, and a file that cannot be deleted is logged and
        /// skipped.
        /// </summary>
        private static void ClearHaloWars2Directory()
        {
            Directory.CreateDirectory(HaloWars2GtsPath);

            foreach (var file in Directory.EnumerateFiles(HaloWars2GtsPath, "*.*", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {
                    Logger.Warning("Failed to remove Halo Wars 2 file {File}", file);
                }
            }
        }

        /// <summary>
        /// A blank or missing path does nothing, and a failed delete is only logged at debug level,
        /// never thrown.
        /// </summary>
        private static void DeleteDirectorySafe(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch
            {
                // ignore failures when clearing staging folders
                Logger.Debug("Failed to delete directory {Path} during staging cleanup", path);
            }
        }

        /// <summary>
        /// Removes path only when it exists and has no entries at all; every error, including one
        /// from GetFullPath, is swallowed.
        /// </summary>
        private static void TryDeleteIfEmpty(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                var full = Path.GetFullPath(path);
                var root = Path.GetPathRoot(full);
                // never delete drive roots or the Haruspis data root
                if (string.IsNullOrWhiteSpace(root) ||
                    full.Equals(AppPaths.DataRoot, StringComparison.OrdinalIgnoreCase) ||
                    full.Equals(root, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (Directory.Exists(full) && !Directory.EnumerateFileSystemEntries(full).Any())
                {
                    Directory.Delete(full, true);
                }
            }
            catch
            {
                // ignore failures
            }
        }

        /// <summary>
        /// Tries a plain recursive delete first. If that throws, it clears attributes such as
        /// read-only, which make Directory.Delete fail, then deletes files, then folders deepest
        /// first, then the root. Each per-item step swallows its own errors; only a failure of the
        /// final delete or of an enumeration is logged, and nothing is thrown.
        /// </summary>
        private static void DeleteDirectoryAggressive(string path, string modName)
        {
            try
            {
                Directory.Delete(path, true);
                return;
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Initial delete attempt failed for {ModName} at {Path}; retrying with attribute reset", modName, path);
            }

            try
            {
                foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                    catch
                    {
                    }
                }

                foreach (var dir in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        // File.SetAttributes also accepts a directory path, clearing the flags on
                        // the folder itself.
                        File.SetAttributes(dir, FileAttributes.Normal);
                    }
                    catch
                    {
                    }
                }

                // Ordering by descending path length deletes children before their parents, for
                // example a\b\c before a\b.
                foreach (var dir in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
                {
                    try
                    {
                        Directory.Delete(dir, true);
                    }
                    catch
                    {
                    }
                }

                File.SetAttributes(path, FileAttributes.Normal);
                Directory.Delete(path, true);
            }
            catch (Exception finalEx)
            {
                Logger.Warning(finalEx, "Failed to delete install folder for {ModName} at {Path}", modName, path);
            }
        }

        /// <summary>
        /// Depth-first search with an explicit stack, starting at root itself; the first folder
        /// holding at least one xml and one pkg file directly is returned. Children are pushed in
        /// enumeration order, so the last one enumerated is searched first. Unreadable folders are
        /// skipped, and null means no pair was found.
        /// </summary>
        private static string? FindHaloWars2PackageDirectory(string root)
        {
            var stack = new Stack<string>();
            stack.Push(root);

            while (stack.Count > 0)
            {
                var current = stack.Pop();

                try
                {
                    var hasXml = Directory.EnumerateFiles(current, "*.xml", SearchOption.TopDirectoryOnly).Any();
                    var hasPkg = Directory.EnumerateFiles(current, "*.pkg", SearchOption.TopDirectoryOnly).Any();
                    if (hasXml && hasPkg)
                    {
                        return current;
                    }

                    foreach (var dir in Directory.EnumerateDirectories(current))
                    {
                        stack.Push(dir);
                    }
                }
                catch
                {
                    // ignore inaccessible directories while scanning
                }
            }

            return null;
        }

        /// <summary>
        /// destination comes first in the argument list; any existing file there is deleted before
        /// the copy, which still passes overwrite.
        /// </summary>
        private static void CopyHaloWars2File(string destination, string source)
        {
            if (File.Exists(destination))
            {
                File.Delete(destination);
            }

            Logger.Information("Copying Halo Wars 2 file from {Source} to {Destination}", source, destination);
            File.Copy(source, destination, overwrite: true);
        }

        /// <summary>
        /// Turns a mod name into a folder name by replacing each character from
        /// Path.GetInvalidFileNameChars with an underscore, so on Windows "Big: Mod?" becomes "Big_
        /// Mod_". A blank name uses fallback instead, for example name "" and id "abc" give "abc".
        /// </summary>
        private static string Sanitize(string name, string fallback)
        {
            var value = string.IsNullOrWhiteSpace(name) ? fallback : name;
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                value = value.Replace(invalid, '_');
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                value = fallback;
            }

            return value;
        }

        /// <summary>
        /// Finds the manifest from mod.Platform and InstallPath, so an install under
        /// StoreLocalState finds the store manifest even with a blank Platform; read and write
        /// errors are swallowed.
        /// </summary>
        private static void ClearManifestIfMatches(ModEntry mod)
        {
            try
            {
                var manifestPath = ResolveManifestPath(mod.InstallPath, mod.Platform);
                if (File.Exists(manifestPath))
                {
                    var content = File.ReadAllText(manifestPath);
                    // The manifest holds the ModData subfolder when one existed; the folder is
                    // already deleted here, so both forms are accepted. A mismatch leaves the
                    // manifest untouched, so removing one mod never clears another mod's entry.
                    var expected = mod.InstallPath ?? string.Empty;
                    if (string.Equals(content, expected, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(content, Path.Combine(expected, "ModData"), StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Information("Clearing Halo Wars 1 manifest because it pointed to removed mod {ModName}", mod.Name);
                        File.WriteAllText(manifestPath, string.Empty);
                    }
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Prepares the fallback mod under HiddenHw1ModRoot, points the manifest at it and returns
        /// that root. playercolors.xml is written only when absent, so an existing file is kept,
        /// and a failed write is logged while the manifest is still written. With no ModData folder
        /// there, the manifest holds HiddenHw1ModRoot itself.
        /// </summary>
        public string EnsureHiddenHw1Mod(string platform)
        {
            var dataDir = Path.Combine(HiddenHw1ModRoot, "data");
            Directory.CreateDirectory(dataDir);
            var playerColorsPath = Path.Combine(dataDir, "playercolors.xml");

            // Write a minimal but valid playercolors.xml to avoid engine parse errors on launch.
            try
            {
                if (!File.Exists(playerColorsPath))
                {
                    File.WriteAllText(playerColorsPath, VanillaPlayerColorsXml);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Failed to write vanilla playercolors.xml for hidden mod at {Path}", playerColorsPath);
            }

            var manifestPath = ResolveManifestPath(HiddenHw1ModRoot, platform);
            var sourcePath = ResolveModDataPath(HiddenHw1ModRoot);
            Logger.Information("Writing Halo Wars 1 manifest for hidden Haruspis mod at {ManifestPath}", manifestPath);
            WriteManifest(sourcePath, manifestPath);
            return HiddenHw1ModRoot;
        }

        /// <summary>
        /// Picks StoreLocalState\ModManifest.txt when the platform contains "store" or the full
        /// install root starts with the full StoreLocalState path, and DefaultManifestPath
        /// otherwise. Example: platform "" with an install root under StoreLocalState still gives
        /// the store manifest.
        /// </summary>
        private static string ResolveManifestPath(string? installRoot, string platform)
        {
            var normalizedInstallRoot = SafeFullPath(installRoot);
            var normalizedStore = SafeFullPath(StoreLocalState);

            if (IsStorePlatform(platform) || (normalizedInstallRoot.Length > 0 && normalizedInstallRoot.StartsWith(normalizedStore, StringComparison.OrdinalIgnoreCase)))
            {
                return Path.Combine(StoreLocalState, ManifestFileName);
            }

            return DefaultManifestPath;
        }

        /// <summary>
        /// Written verbatim by EnsureHiddenHw1Mod; its tabs and CRLF line ends become part of the
        /// file.
        /// </summary>
        private const string VanillaPlayerColorsXml =
            "<?xml version=\"1.0\" encoding=\"us-ascii\"?>\r\n" +
            "<playerColors>\r\n" +
            "\t<skirmish>\r\n" +
            "\t\t<color num=\"0\" objects=\"175 175 175\" corpse=\"88 88 88\" selection=\"175 175 175\" minimap=\"175 175 175\" ui=\"175 175 175\" />\r\n" +
            "\t\t<color num=\"1\" objects=\"145 163 85\" corpse=\"35 55 12\" selection=\"69 110 24\" minimap=\"69 110 24\" ui=\"69 110 24\" />\r\n" +
            "\t\t<color num=\"2\" objects=\"235 165 27\" corpse=\"117 82 14\" selection=\"235 165 27\" minimap=\"235 165 27\" ui=\"235 165 27\" />\r\n" +
            "\t\t<color num=\"3\" objects=\"82 125 179\" corpse=\"33 55 75\" selection=\"65 110 150\" minimap=\"65 110 150\" ui=\"65 110 150\" />\r\n" +
            "\t\t<color num=\"4\" objects=\"215 99 68\" corpse=\"100 30 0\" selection=\"200 60 0\" minimap=\"200 60 0\" ui=\"200 60 0\" />\r\n" +
            "\t\t<color num=\"5\" objects=\"83 83 83\" corpse=\"25 25 15\" selection=\"50 50 30\" minimap=\"50 50 30\" ui=\"50 50 30\" />\r\n" +
            "\t\t<color num=\"6\" objects=\"185 160 125\" corpse=\"93 50 63\" selection=\"185 160 125\" minimap=\"185 160 125\" ui=\"185 160 125\" />\r\n" +
            "\t\t<color num=\"7\" objects=\"165 95 245\" corpse=\"83 48 172\" selection=\"165 95 245\" minimap=\"165 95 245\" ui=\"165 95 245\" />\r\n" +
            "\t\t<color num=\"8\" objects=\"0 175 200\" corpse=\"0 83 100\" selection=\"0 175 200\" minimap=\"0 175 200\" ui=\"0 175 200\" />\r\n" +
            "\t\t<color num=\"9\" objects=\"210 20 0\" corpse=\"105 10 0\" selection=\"210 20 0\" minimap=\"210 20 0\" ui=\"210 20 0\" />\r\n" +
            "\t\t<color num=\"10\" objects=\"40 50 20\" corpse=\"20 25 10\" selection=\"40 50 20\" minimap=\"40 50 20\" ui=\"40 50 20\" />\r\n" +
            "\t\t<color num=\"11\" objects=\"255 215 50\" corpse=\"128 107 25\" selection=\"255 215 50\" minimap=\"255 215 50\" ui=\"255 215 50\" />\r\n" +
            "\t\t<color num=\"12\" objects=\"215 190 175\" corpse=\"108 95 87\" selection=\"215 200 175\" minimap=\"215 200 175\" ui=\"215 200 175\" />\r\n" +
            "\t\t<color num=\"13\" objects=\"50 10 10\" corpse=\"30 5 5\" selection=\"60 10 10\" minimap=\"60 10 10\" ui=\"40 10 10\" />\r\n" +
            "\t\t<color num=\"14\" objects=\"175 175 175\" corpse=\"88 88 88\" selection=\"175 175 175\" minimap=\"175 175 175\" ui=\"175 175 175\" />\r\n" +
            "\t\t<color num=\"15\" objects=\"175 175 175\" corpse=\"88 88 88\" selection=\"175 175 175\" minimap=\"175 175 175\" ui=\"175 175 175\" />\r\n" +
            "\t\t<friendOrFoeSelf objects=\"66 127 255\" corpse=\"0 40 105\" selection=\"0 80 211\" minimap=\"0 80 211\" ui=\"0 80 211\" />\r\n" +
            "\t\t<friendOrFoeAlly objects=\"229 197 18\" corpse=\"115 99 9\" selection=\"229 197 18\" minimap=\"229 197 18\" ui=\"229 197 18\" />\r\n" +
            "\t\t<friendOrFoeNeutral objects=\"235 165 27\" corpse=\"117 82 14\" selection=\"235 165 27\" minimap=\"235 165 27\" ui=\"235 165 27\" />\r\n" +
            "\t\t<friendOrFoeEnemy objects=\"190 0 0\" corpse=\"95 0 0\" selection=\"190 0 0\" minimap=\"190 0 0\" ui=\"190 0 0\" />\r\n" +
            "\t</skirmish>\r\n" +
            "\t<spc>\r\n" +
            "\t\t<color num=\"0\" objects=\"175 175 175\" corpse=\"88 88 88\" selection=\"175 175 175\" minimap=\"175 175 175\" ui=\"175 175 175\" />\r\n" +
            "\t\t<color num=\"1\" objects=\"145 163 85\" corpse=\"58 65 20\" selection=\"115 130 40\" minimap=\"115 130 40\" ui=\"115 130 40\" />\r\n" +
            "\t\t<color num=\"2\" objects=\"0 30 200\" corpse=\"0 15 100\" selection=\"0 30 200\" minimap=\"0 30 200\" ui=\"0 30 200\" />\r\n" +
            "\t\t<color num=\"3\" objects=\"255 215 50\" corpse=\"128 108 25\" selection=\"255 215 50\" minimap=\"255 215 50\" ui=\"255 215 50\" />\r\n" +
            "\t\t<color num=\"4\" objects=\"185 160 125\" corpse=\"93 80 63\" selection=\"185 160 125\" minimap=\"185 160 125\" ui=\"185 160 125\" />\r\n" +
            "\t\t<color num=\"5\" objects=\"50 50 30\" corpse=\"25 25 15\" selection=\"50 50 30\" minimap=\"50 50 30\" ui=\"50 50 30\" />\r\n" +
            "\t\t<color num=\"6\" objects=\"235 165 27\" corpse=\"117 82 14\" selection=\"235 165 27\" minimap=\"235 165 27\" ui=\"235 165 27\" />\r\n" +
            "\t\t<color num=\"7\" objects=\"165 95 245\" corpse=\"83 48 123\" selection=\"165 95 245\" minimap=\"165 95 245\" ui=\"165 95 245\" />\r\n" +
            "\t\t<color num=\"8\" objects=\"0 175 200\" corpse=\"0 88 100\" selection=\"0 175 200\" minimap=\"0 175 200\" ui=\"0 175 200\" />\r\n" +
            "\t\t<color num=\"9\" objects=\"210 20 0\" corpse=\"105 10 0\" selection=\"210 20 0\" minimap=\"210 20 0\" ui=\"210 20 0\" />\r\n" +
            "\t\t<color num=\"10\" objects=\"40 50 20\" corpse=\"20 25 10\" selection=\"40 50 20\" minimap=\"40 50 20\" ui=\"40 50 20\" />\r\n" +
            "\t\t<color num=\"11\" objects=\"255 215 50\" corpse=\"128 108 25\" selection=\"255 215 50\" minimap=\"255 215 50\" ui=\"255 215 50\" />\r\n" +
            "\t\t<color num=\"12\" objects=\"215 190 175\" corpse=\"105 95 88\" selection=\"215 200 175\" minimap=\"215 200 175\" ui=\"215 200 175\" />\r\n" +
            "\t\t<color num=\"13\" objects=\"50 10 10\" corpse=\"30 5 5\" selection=\"60 10 10\" minimap=\"60 10 10\" ui=\"40 10 10\" />\r\n" +
            "\t\t<color num=\"14\" objects=\"175 175 175\" corpse=\"88 88 88\" selection=\"175 175 175\" minimap=\"175 175 175\" ui=\"175 175 175\" />\r\n" +
            "\t\t<color num=\"15\" objects=\"175 175 175\" corpse=\"88 88 88\" selection=\"175 175 175\" minimap=\"175 175 175\" ui=\"175 175 175\" />\r\n" +
            "\t\t<friendOrFoeSelf objects=\"66 127 255\" corpse=\"0 40 105\" selection=\"0 80 211\" minimap=\"0 80 211\" ui=\"0 80 211\" />\r\n" +
            "\t\t<friendOrFoeAlly objects=\"229 197 18\" corpse=\"115 99 9\" selection=\"229 197 18\" minimap=\"229 197 18\" ui=\"229 197 18\" />\r\n" +
            "\t\t<friendOrFoeNeutral objects=\"235 165 27\" corpse=\"117 82 14\" selection=\"235 165 27\" minimap=\"235 165 27\" ui=\"235 165 27\" />\r\n" +
            "\t\t<friendOrFoeEnemy objects=\"190 0 0\" corpse=\"95 0 0\" selection=\"190 0 0\" minimap=\"190 0 0\" ui=\"190 0 0\" />\r\n" +
            "\t</spc>\r\n" +
            "\t<civ>\r\n" +
            "\t\t<player num=\"0\" color=\"0\" />\r\n" +
            "\t\t<player num=\"1\" color=\"1\" />\r\n" +
            "\t\t<player num=\"2\" color=\"2\" />\r\n" +
            "\t\t<player num=\"3\" color=\"3\" />\r\n" +
            "\t\t<player num=\"4\" color=\"4\" />\r\n" +
            "\t\t<player num=\"5\" color=\"5\" />\r\n" +
            "\t\t<player num=\"6\" color=\"6\" />\r\n" +
            "\t\t<player num=\"7\" color=\"13\" />\r\n" +
            "\t\t<player num=\"8\" color=\"14\" />UNSC\r\n" +
            "\t</civ>\r\n" +
            "\t<civ>\r\n" +
            "\t\t<player num=\"0\" color=\"0\" />\r\n" +
            "\t\t<player num=\"1\" color=\"7\" />\r\n" +
            "\t\t<player num=\"2\" color=\"8\" />\r\n" +
            "\t\t<player num=\"3\" color=\"9\" />\r\n" +
            "\t\t<player num=\"4\" color=\"10\" />\r\n" +
            "\t\t<player num=\"5\" color=\"11\" />\r\n" +
            "\t\t<player num=\"6\" color=\"12\" />\r\n" +
            "\t\t<player num=\"7\" color=\"13\" />\r\n" +
            "\t\t<player num=\"8\" color=\"14\" />Covenant\r\n" +
            "\t</civ>\r\n" +
            "</playerColors>";

        /// <summary>
        /// Case-insensitive substring test, so "Store" and "store-build" both count; null or blank
        /// gives false.
        /// </summary>
        internal static bool IsStorePlatform(string? platform) =>
            !string.IsNullOrWhiteSpace(platform) && platform.Contains("store", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Full path for comparisons: blank input gives an empty string, and a path that
        /// GetFullPath rejects is returned unchanged instead of throwing.
        /// </summary>
        private static string SafeFullPath(string? path)
        {
            try
            {
                return string.IsNullOrWhiteSpace(path) ? string.Empty : Path.GetFullPath(path);
            }
            catch
            {
                return path ?? string.Empty;
            }
        }

        /// <summary>
        /// Snapshot taken by CaptureManifestState: the manifest path, its text, and whether the
        /// file existed and could be read.
        /// </summary>
        public sealed record ManifestState(string Path, string Content, bool Existed);
    }
}
