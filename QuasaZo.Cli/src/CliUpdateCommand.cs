/*
 * Implements the `update` subcommand, which replaces the running CLI binary with a published
 * release archive. Create registers four options, and its action packs the parsed values into
 * CliUpdateOptions for RunAsync. RunAsync loads a release manifest from the site, or from
 * downloads storage as a fallback, and picks the target version. It stops early for check-only or
 * already-current runs. Otherwise it resolves the real executable path and runtime identifier,
 * downloads the zip and its .sha256 file into a unique temp folder, verifies the hash, extracts it
 * and copies the files into the install directory. Handled failures print to host.Error and return
 * exit code 1, while OperationCanceledException propagates from the network and install steps.
 */
using System.CommandLine;
using System.Net.Http.Json;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuasaZo.ApiClient;
using QuasaZo.Shared;

namespace QuasaZo.Cli;

internal static class CliUpdateCommand
{
    /// <summary>
    /// Path segment shared by the manifest URL and the download URL, as in
    /// /downloads/cli/index.json.
    /// </summary>
    private const string Product = "cli";
    private const string DefaultSiteOrigin = "https://updates.example";
    /// <summary>
    /// Returned as the download origin when the manifest came from downloads storage, so archive
    /// and checksum URLs are then built against storage instead of the site.
    /// </summary>
    private const string StoragePublicOrigin = "https://downloads-storage.example";
    /// <summary>
    /// Printed when LooksLikeDotNetToolInstall matches; RunAsync then returns 1 without downloading
    /// anything.
    /// </summary>
    private const string DotNetToolsHint =
        "This CLI looks like a .NET global tool install. Update with: dotnet tool update -g QuasaZo.Cli";

    public static Command Create(CliAppHost host)
    {
        var checkOption = new Option<bool>("--check")
        {
            Description = "Only report whether an update is available; do not download or install."
        };

        var forceOption = new Option<bool>("--force")
        {
            Description = "Reinstall even when the installed version already matches the target."
        };

        // RunAsync trims this value and falls back to the manifest when it is blank or whitespace.
        var versionOption = new Option<string?>("--version")
        {
            Description = "Install this release instead of the manifest latestVersion."
        };

        // Passed through NormalizeSiteOrigin, so trailing slashes and a trailing /api are removed
        // before URLs are built.
        var siteOriginOption = new Option<string?>("--site-origin")
        {
            Description = "Public site origin that hosts CLI downloads (default https://updates.example)."
        };

        var command = new Command("update", "Update this CLI install to the latest published release.");
        command.Add(checkOption);
        command.Add(forceOption);
        command.Add(versionOption);
        command.Add(siteOriginOption);

        // The int returned by RunAsync becomes the command's exit code: 0 on success or
        // check-only, 1 on handled failures.
        command.SetAction(async (parseResult, cancellationToken) =>
        {
            var options = new CliUpdateOptions(
                parseResult.GetValue(checkOption),
                parseResult.GetValue(forceOption),
                parseResult.GetValue(versionOption),
                parseResult.GetValue(siteOriginOption));

            return await RunAsync(options, host, cancellationToken).ConfigureAwait(false);
        });

        return command;
    }

    internal static async Task<int> RunAsync(CliUpdateOptions options, CliAppHost host, CancellationToken cancellationToken)
    {
        var currentVersion = host.GetCurrentVersion();
        var siteOrigin = NormalizeSiteOrigin(string.IsNullOrWhiteSpace(options.SiteOrigin) ? DefaultSiteOrigin : options.SiteOrigin);

        CliReleaseManifest manifest;
        string downloadOrigin;
        try
        {
            // This client is disposed once the manifest is loaded, and the download step creates a
            // fresh one.
            using var http = host.CreateHttpClient();
            (downloadOrigin, manifest) = await ResolveManifestAsync(http, siteOrigin, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            host.Error.WriteLine("Could not load CLI release manifest: " + ex.Message);
            return 1;
        }

        var targetVersion = string.IsNullOrWhiteSpace(options.Version)
            ? manifest.LatestVersion
            : options.Version.Trim();

        if (string.IsNullOrWhiteSpace(targetVersion))
        {
            host.Error.WriteLine($"No CLI release is published yet (manifest at {downloadOrigin}/downloads/{Product}/index.json has no latestVersion).");
            host.Error.WriteLine("See https://updates.example/downloads/cli/");
            return 1;
        }

        // This is a plain case-insensitive string comparison, not version ordering, so "1.2" and
        // "1.2.0" differ and an older --version also counts as an update.
        var alreadyCurrent = string.Equals(currentVersion, targetVersion, StringComparison.OrdinalIgnoreCase);
        // Check-only returns 0 whether or not an update exists, so the exit code does not signal
        // availability.
        if (options.CheckOnly)
        {
            if (alreadyCurrent)
            {
                host.Out.WriteLine("Already up to date (" + currentVersion + ").");
                return 0;
            }

            host.Out.WriteLine("Update available: " + currentVersion + " → " + targetVersion);
            host.Out.WriteLine("Run: quasazo update");
            return 0;
        }

        // With --force, a matching version still goes through the full download and install, and
        // alreadyCurrent only selects the final message.
        if (alreadyCurrent && !options.Force)
        {
            host.Out.WriteLine("Already up to date (" + currentVersion + ").");
            return 0;
        }

        string currentExePath;
        try
        {
            // Symlinks are resolved so that files are replaced next to the real binary rather than
            // next to a link pointing at it.
            currentExePath = ResolveExecutablePath(host.GetCurrentProcessPath());
        }
        catch (Exception ex)
        {
            host.Error.WriteLine(ex.Message);
            return 1;
        }

        if (LooksLikeDotNetToolInstall(currentExePath))
        {
            host.Error.WriteLine(DotNetToolsHint);
            return 1;
        }

        string rid;
        try
        {
            rid = DetectRid();
        }
        catch (Exception ex)
        {
            host.Error.WriteLine(ex.Message);
            return 1;
        }

        var installDir = Path.GetDirectoryName(currentExePath);
        if (string.IsNullOrWhiteSpace(installDir))
        {
            host.Error.WriteLine("Unable to determine install directory from " + currentExePath + ".");
            return 1;
        }

        // The executable name is fixed rather than taken from currentExePath, so the file replaced
        // is always quasazo or quasazo.exe in the resolved folder.
        var exeName = OperatingSystem.IsWindows() ? "quasazo.exe" : "quasazo";
        var targetExePath = Path.Combine(installDir, exeName);
        // Example: target 1.4.0 on Linux Arm64 gives QuasaZo.Cli-1.4.0-linux-arm64.zip under
        // {origin}/downloads/cli/1.4.0/, with the checksum at the same URL plus ".sha256".
        var zipName = $"QuasaZo.Cli-{targetVersion}-{rid}.zip";
        var downloadUrl = $"{downloadOrigin}/downloads/{Product}/{targetVersion}/{zipName}";
        var shaUrl = downloadUrl + ".sha256";

        // The "N" format gives 32 hex digits without hyphens, so each run gets its own temp
        // folder.
        var tempRoot = Path.Combine(Path.GetTempPath(), $"quasazo-cli-update-{Guid.NewGuid():N}");
        var zipPath = Path.Combine(tempRoot, zipName);
        var extractDir = Path.Combine(tempRoot, "extract");

        try
        {
            Directory.CreateDirectory(tempRoot);
            Directory.CreateDirectory(extractDir);

            host.Out.WriteLine("Downloading " + downloadUrl + " ...");
            using (var http = host.CreateHttpClient())
            {
                await DownloadFileAsync(http, downloadUrl, zipPath, cancellationToken).ConfigureAwait(false);

                host.Out.WriteLine("Verifying SHA256 ...");
                // The checksum is fetched after the zip with the same client, and a mismatch
                // returns 1 before anything is extracted or the install folder is touched.
                var expected = await DownloadChecksumAsync(http, shaUrl, cancellationToken).ConfigureAwait(false);
                var actual = await ComputeSha256HexAsync(zipPath, cancellationToken).ConfigureAwait(false);
                if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
                {
                    host.Error.WriteLine("Checksum mismatch for " + zipName + ".");
                    host.Error.WriteLine("Expected: " + expected);
                    host.Error.WriteLine("Actual:   " + actual);
                    return 1;
                }
            }

            host.Out.WriteLine("Extracting ...");
            ZipFile.ExtractToDirectory(zipPath, extractDir, overwriteFiles: true);

            // Only the first top-level directory is used, and files at the archive root are
            // ignored; the archive is expected to wrap its contents in a single folder.
            var extractedInnerDir = Directory.EnumerateDirectories(extractDir).FirstOrDefault();
            if (extractedInnerDir is null)
            {
                host.Error.WriteLine("Archive did not contain an expected folder.");
                return 1;
            }

            var extractedExe = Path.Combine(extractedInnerDir, exeName);
            if (!File.Exists(extractedExe))
            {
                host.Error.WriteLine("CLI executable not found in archive: " + exeName);
                return 1;
            }

            host.Out.WriteLine("Installing to " + installDir + " ...");
            // ApplyUpdate runs before cleanup, so the backup it just created is among the files
            // CleanupOldBackups tries to delete and keeps if deletion fails.
            ApplyUpdate(installDir, targetExePath, extractedInnerDir, exeName);
            CleanupOldBackups(installDir, exeName);

            if (alreadyCurrent)
            {
                host.Out.WriteLine("Reinstalled quasazo " + targetVersion + ".");
            }
            else
            {
                host.Out.WriteLine(
                    $"Updated quasazo from {currentVersion} to {targetVersion}.");
            }

            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            host.Error.WriteLine(
                "No write permission to " + installDir + ". Re-run as a user that can write there, or reinstall from https://updates.example/docs/cli");
            return 1;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            host.Error.WriteLine("Update failed: " + ex.Message);
            return 1;
        }
        finally
        {
            // Runs on every exit path, including the early checksum and archive returns and
            // cancellation.
            TryDeleteDirectory(tempRoot);
        }
    }

    /// <summary>
    /// Uses the machine architecture from OSArchitecture rather than the process architecture. Only
    /// x64 and Arm64 on Windows, Linux and macOS are mapped, and anything else throws, which
    /// RunAsync turns into exit code 1.
    /// </summary>
    internal static string DetectRid()
    {
        if (OperatingSystem.IsWindows())
        {
            return RuntimeInformation.OSArchitecture switch
            {
                Architecture.X64 => "win-x64",
                Architecture.Arm64 => "win-arm64",
                var arch => throw new InvalidOperationException(
                    $"Unsupported Windows architecture: {arch} (published: win-x64, win-arm64).")
            };
        }

        if (OperatingSystem.IsLinux())
        {
            return RuntimeInformation.OSArchitecture switch
            {
                Architecture.X64 => "linux-x64",
                Architecture.Arm64 => "linux-arm64",
                var arch => throw new InvalidOperationException(
                    $"Unsupported Linux architecture: {arch} (published: linux-x64, linux-arm64).")
            };
        }

        if (OperatingSystem.IsMacOS())
        {
            return RuntimeInformation.OSArchitecture switch
            {
                Architecture.X64 => "osx-x64",
                Architecture.Arm64 => "osx-arm64",
                var arch => throw new InvalidOperationException(
                    $"Unsupported macOS architecture: {arch} (published: osx-arm64, osx-x64).")
            };
        }

        throw new InvalidOperationException(
            "Unsupported OS: " + RuntimeInformation.OSDescription + ". Use the installer from https://updates.example/docs/cli");
    }

    /// <summary>
    /// Throws for a null or blank path, and a relative path is made absolute against the current
    /// directory.
    /// </summary>
    internal static string ResolveExecutablePath(string processPath)
    {
        if (string.IsNullOrWhiteSpace(processPath))
            throw new InvalidOperationException("Unable to determine the current CLI executable path.");

        var fullPath = Path.GetFullPath(processPath);
        try
        {
            // returnFinalTarget follows a chain of links to its end, and the call yields null for
            // a regular file, which falls through to fullPath.
            var linkTarget = File.ResolveLinkTarget(fullPath, returnFinalTarget: true);
            if (linkTarget is not null)
                return linkTarget.FullName;
        }
        catch (IOException)
        {
            // Not a link or unsupported FS; use process path as-is.
        }

        return fullPath;
    }

    internal static bool LooksLikeDotNetToolInstall(string executablePath)
    {
        // Backslashes are turned into forward slashes first, so
        // "C:\Users\me\.dotnet\tools\quasazo.exe" and "/home/me/.dotnet/tools/quasazo" both match.
        var normalized = executablePath.Replace('\\', '/');
        const string needle = "/.dotnet/tools/";
        return normalized.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    internal static string NormalizeSiteOrigin(string origin)
    {
        var trimmed = origin.Trim().TrimEnd('/');
        // Accept an origin ending in /api by stripping that suffix.
        if (trimmed.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[..^4];
        return trimmed;
    }

    /// <summary>
    /// The lookup is tried in order: site manifest with a latestVersion, then the storage manifest
    /// (only for the production site), then a strict refetch of the site manifest. The returned
    /// origin is the one that archive URLs are built from.
    /// </summary>
    private static async Task<(string DownloadOrigin, CliReleaseManifest Manifest)> ResolveManifestAsync(
        HttpClient http,
        string siteOrigin,
        CancellationToken cancellationToken)
    {
        var siteManifestUrl = siteOrigin + "/downloads/cli/index.json";
        var siteManifest = await TryGetManifestAsync(http, siteManifestUrl, cancellationToken)
            .ConfigureAwait(false);
        if (HasLatestVersion(siteManifest))
            return (siteOrigin, siteManifest!);

        if (DownloadsStorage.IsProductionPublicSite(siteOrigin))
        {
            var blobManifestUrl = DownloadsStorage.ManifestUrl(Product);
            var blobManifest = await TryGetManifestAsync(http, blobManifestUrl, cancellationToken)
                .ConfigureAwait(false);
            if (HasLatestVersion(blobManifest))
                return (StoragePublicOrigin, blobManifest!);
        }

        // The refetch uses the same URL as the first attempt but lets HTTP and JSON errors escape,
        // so RunAsync can report the cause. A manifest with no latestVersion is returned and
        // reported there as "no release published".
        var manifest = await GetManifestAsync(http, siteManifestUrl, cancellationToken).ConfigureAwait(false);
        return (siteOrigin, manifest);
    }

    private static bool HasLatestVersion(CliReleaseManifest? manifest)
        => !string.IsNullOrWhiteSpace(manifest?.LatestVersion);

    /// <summary>
    /// Every failure except cancellation becomes null, and HasLatestVersion treats null the same as
    /// a missing version.
    /// </summary>
    private static async Task<CliReleaseManifest?> TryGetManifestAsync(
        HttpClient http,
        string url,
        CancellationToken cancellationToken)
    {
        try
        {
            return await GetManifestAsync(http, url, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    private static async Task<CliReleaseManifest> GetManifestAsync(HttpClient http, string url, CancellationToken cancellationToken)
    {
        using var response = await http.GetAsync(url, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var manifest = await JsonSerializer.DeserializeAsync<CliReleaseManifest>(stream, ManifestJson, cancellationToken).ConfigureAwait(false);
        // A JSON literal null body yields an empty manifest rather than null, and callers then see
        // no latestVersion.
        return manifest ?? new CliReleaseManifest();
    }

    private static readonly JsonSerializerOptions ManifestJson = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private static async Task DownloadFileAsync(HttpClient http, string url, string destinationPath, CancellationToken cancellationToken)
    {
        // ResponseHeadersRead lets the status be checked first and the body be streamed to disk
        // without buffering the whole zip in memory.
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"Failed to download {Path.GetFileName(destinationPath)} (HTTP {(int)response.StatusCode}). Check --version and that CLI binaries are published for this platform.");
        }

        await using var remote = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // File.Create truncates any existing file. Both streams are disposed when the method
        // returns, so the file is complete before it is hashed.
        await using var local = File.Create(destinationPath);
        await remote.CopyToAsync(local, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<string> DownloadChecksumAsync(HttpClient http, string url, CancellationToken cancellationToken)
    {
        using var response = await http.GetAsync(url, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("Failed to download checksum from " + url + ".");

        var line = (await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)).Trim();
        if (string.IsNullOrWhiteSpace(line))
            throw new InvalidOperationException("Checksum file was empty: " + url);

        // A null separator splits on whitespace into at most two parts, so both a bare hash and
        // "HASH  name.zip" forms give the hash. Example: "ABCD  x.zip" becomes "abcd".
        return line.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries)[0].ToLowerInvariant();
    }

    private static async Task<string> ComputeSha256HexAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        // Each byte becomes two lowercase hex digits, so SHA256's 32 bytes give 64 characters, the
        // same form as the downloaded checksum.
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash)
            sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>
    /// Only the executable is backed up, so other files overwritten during the copy are not
    /// restored if a later step throws.
    /// </summary>
    private static void ApplyUpdate(string installDir, string targetExePath, string extractedInnerDir, string exeName)
    {
        Directory.CreateDirectory(installDir);

        string? backupPath = null;
        if (File.Exists(targetExePath))
        {
            // The backup name is the executable name plus ".old." and the current Unix seconds.
            // Moving the file frees its name for the new copy, and CleanupOldBackups matches on
            // this suffix.
            backupPath = targetExePath + ".old." + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            File.Move(targetExePath, backupPath);
        }

        try
        {
            foreach (var file in Directory.EnumerateFiles(extractedInnerDir))
            {
                var destPath = Path.Combine(installDir, Path.GetFileName(file));
                // After the move the destination normally no longer exists, and this delete only
                // clears a file that is still there.
                if (string.Equals(Path.GetFileName(file), exeName, StringComparison.OrdinalIgnoreCase) && File.Exists(destPath))
                    File.Delete(destPath);

                File.Copy(file, destPath, overwrite: true);
            }

            var installedExe = Path.Combine(installDir, exeName);
            // The permissions are 0755, meaning owner read/write/execute and group and others
            // read/execute. They are set only on the executable, so other copied files keep their
            // default modes.
            if (!OperatingSystem.IsWindows() && File.Exists(installedExe))
            {
                File.SetUnixFileMode(
                    installedExe,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                    UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                    UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            }
        }
        catch
        {
            // Removes any partially copied executable, then moves the backup back under the
            // original name before rethrowing the same exception.
            if (backupPath is not null && File.Exists(backupPath))
            {
                if (File.Exists(targetExePath))
                    File.Delete(targetExePath);
                File.Move(backupPath, targetExePath);
            }

            throw;
        }
    }

    private static void CleanupOldBackups(string installDir, string exeName)
    {
        var prefix = exeName + ".old.";
        foreach (var file in Directory.EnumerateFiles(installDir, exeName + ".old.*"))
        {
            // The case-insensitive prefix test keeps only names that really begin with
            // "<exe>.old.", even if the search pattern matched more broadly.
            if (!Path.GetFileName(file).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;

            try
            {
                File.Delete(file);
            }
            catch (IOException)
            {
                // Busy or locked — leave it; a later update will retry cleanup.
            }
            catch (UnauthorizedAccessException)
            {
                // Not writable — leave it.
            }
        }
    }

    /// <summary>
    /// IO and permission errors are swallowed so that temp cleanup in RunAsync's finally cannot
    /// replace the command's result or exception.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch (IOException)
        {
            // Best-effort temp cleanup.
        }
        catch (UnauthorizedAccessException)
        {
            // Best-effort temp cleanup.
        }
    }

    /// <summary>
    /// CheckOnly is tested before Force in RunAsync, so --check with --force still only reports.
    /// </summary>
    internal sealed record CliUpdateOptions(
        bool CheckOnly,
        bool Force,
        string? Version,
        string? SiteOrigin);

    /// <summary>
    /// Only latestVersion is read from the manifest JSON, and other properties are ignored by the
    /// deserializer.
    /// </summary>
    private sealed class CliReleaseManifest
    {
        [JsonPropertyName("latestVersion")]
        public string? LatestVersion { get; set; }
    }
}
