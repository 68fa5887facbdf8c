/*
 * Packs a directory into a password-encrypted file and unpacks such a file into an empty folder.
 * Export walks the source, refusing links, and zips it with a generated manifest.json into a
 * private temporary folder. It then encrypts the zip with AES-GCM under a PBKDF2 key and writes a
 * header plus ciphertext. Import reverses this: it parses the header, derives the same key from
 * the stored salt, decrypts, and extracts under size, count, link and path checks. It then reads
 * the manifest back. Each operation owns a fresh temporary folder that its finally block removes,
 * and wraps unexpected errors in DeploymentPackageException.
 */
using System.IO.Compression;
using System.Buffers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WorkspaceAdminTools.Models.Deployment;

namespace WorkspaceAdminTools.Services.Deployment;

public sealed class EncryptedDeploymentPackageService
{
    /// <summary>
    /// Fixed ten-byte marker that opens every package. It is also passed to AES-GCM as associated
    /// data, so the tag also covers these bytes.
    /// </summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("DIRSYNCPKG");
    /// <summary>
    /// Written as the single byte after the marker and also compared against the manifest's
    /// FormatVersion on import; both must equal this value.
    /// </summary>
    private const byte CurrentFormatVersion = 1;
    /// <summary>
    /// Lengths of the header fields, in bytes, in the order they are written after the marker,
    /// version byte and iteration count.
    /// </summary>
    private const int SaltLength = 16;
    private const int NonceLength = 12;
    private const int AuthenticationTagLength = 16;
    /// <summary>
    /// 32 bytes makes the PBKDF2 output an AES-256 key.
    /// </summary>
    private const int EncryptionKeyLength = 32;
    /// <summary>
    /// Stored in each package header; ReadPackageAsync rejects any package whose stored count
    /// differs from this constant.
    /// </summary>
    private const int Pbkdf2Iterations = 600_000;
    /// <summary>
    /// Limits: 1 GiB for the zip and the encrypted file, 2 GiB for the sum of declared entry sizes,
    /// 512 MiB per entry, 50,000 entries.
    /// </summary>
    private const long MaximumPackageBytes = 1024L * 1024 * 1024;
    private const long MaximumExtractedBytes = 2048L * 1024 * 1024;
    private const long MaximumEntryBytes = 512L * 1024 * 1024;
    private const int MaximumEntryCount = 50_000;

    /// <summary>
    /// Shared by manifest writing during export and manifest reading during import; reading ignores
    /// property-name case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public async Task<DeploymentPackageExportResult> ExportDirectoryAsync(
        string sourceDirectory,
        string destinationPackagePath,
        string password,
        IReadOnlyList<string>? includedItems = null,
        CancellationToken cancellationToken = default,
        IReadOnlyCollection<string>? excludedTopLevelDirectories = null)
    {
        // The password is checked before any directory or temporary file is created, so a weak
        // password leaves nothing on disk.
        ValidatePasswordOrThrow(password);

        if (string.IsNullOrWhiteSpace(sourceDirectory)
            || !Directory.Exists(sourceDirectory))
        {
            throw new DeploymentPackageException(
                "The deployment source directory does not exist.");
        }

        if (string.IsNullOrWhiteSpace(destinationPackagePath))
        {
            throw new DeploymentPackageException(
                "A destination package path is required.");
        }

        // Resolving to a full path first means a bare file name still yields a parent directory,
        // namely the current one.
        var outputDirectory = Path.GetDirectoryName(
            Path.GetFullPath(destinationPackagePath));

        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            throw new DeploymentPackageException(
                "The destination package directory is invalid.");
        }

        Directory.CreateDirectory(outputDirectory);

        // A new GUID-named folder per call keeps concurrent exports apart and lets
        // CreateSnapshotZipAsync open its zip with CreateNew.
        var temporaryDirectory = Path.Combine(
            Path.GetTempPath(),
            "WorkspaceAdminTools",
            Guid.NewGuid().ToString("N"));

        var temporaryZipPath = Path.Combine(
            temporaryDirectory,
            "deployment.zip");

        Directory.CreateDirectory(temporaryDirectory);
        RestrictDirectoryPermissions(temporaryDirectory);

        try
        {
            // Blank names are dropped and the rest trimmed; matching is case-insensitive, so
            // "Logs" also excludes "logs".
            HashSet<string> exclusions = new(
                (excludedTopLevelDirectories ?? Array.Empty<string>())
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Select(value => value.Trim()),
                StringComparer.OrdinalIgnoreCase);

            // Runs before zipping so the later recursive enumeration never reaches a link or
            // junction outside the excluded folders.
            EnsureSourceContainsNoLinks(
                sourceDirectory,
                exclusions);

            var manifest = CreateManifest(includedItems);

            await CreateSnapshotZipAsync(
                sourceDirectory,
                temporaryZipPath,
                manifest,
                exclusions,
                cancellationToken);

            var zipInfo = new FileInfo(temporaryZipPath);

            // The 1 GiB check applies to the compressed zip, which is read whole into memory next
            // and must also fit the import limit.
            if (zipInfo.Length > MaximumPackageBytes)
            {
                throw new DeploymentPackageException(
                    "The deployment source exceeds the supported package size limit.");
            }

            var plaintext = await File.ReadAllBytesAsync(
                temporaryZipPath,
                cancellationToken);

            // A fresh random salt and nonce per export means the same source and password still
            // give different keys and ciphertexts.
            var salt = RandomNumberGenerator.GetBytes(SaltLength);
            var nonce = RandomNumberGenerator.GetBytes(NonceLength);
            var key = DeriveKey(password, salt);
            var ciphertext = new byte[plaintext.Length];
            var authenticationTag = new byte[AuthenticationTagLength];

            try
            {
                using var aesGcm = new AesGcm(
                    key,
                    AuthenticationTagLength);

                aesGcm.Encrypt(
                    nonce,
                    plaintext,
                    ciphertext,
                    authenticationTag,
                    Magic);
            }
            finally
            {
                // The key and the plaintext zip bytes are wiped even if Encrypt throws; only the
                // ciphertext stays in memory.
                CryptographicOperations.ZeroMemory(key);
                CryptographicOperations.ZeroMemory(plaintext);
            }

            // Writing to a sibling ".tmp" file and then moving it over the destination means an
            // existing package is only replaced once the new one is fully written.
            var temporaryPackagePath = destinationPackagePath + ".tmp";

            await WritePackageAsync(
                temporaryPackagePath,
                salt,
                nonce,
                authenticationTag,
                ciphertext,
                cancellationToken);

            File.Move(
                temporaryPackagePath,
                destinationPackagePath,
                overwrite: true);

            RestrictFilePermissions(destinationPackagePath);

            // The file list is taken from a fresh enumeration of the source with the same
            // exclusions, not from the zip entries.
            var includedFiles = Directory.GetFiles(
                    sourceDirectory,
                    "*",
                    SearchOption.AllDirectories)
                .Select(file => Path.GetRelativePath(sourceDirectory, file))
                .Where(file => !IsExcluded(file, exclusions))
                .OrderBy(file => file)
                .ToArray();

            return new DeploymentPackageExportResult
            {
                PackagePath = Path.GetFullPath(destinationPackagePath),
                PackageSizeBytes = new FileInfo(destinationPackagePath).Length,
                IncludedFiles = includedFiles
            };
        }
        catch (Exception exception)
            when (exception is not DeploymentPackageException)
        {
            throw new DeploymentPackageException(
                "Unable to create the encrypted deployment package. " +
                $"Reason: {exception.Message}",
                exception);
        }
        finally
        {
            // Deletes the temporary folder holding the unencrypted zip on success, failure and
            // cancellation alike.
            TryDeleteDirectory(temporaryDirectory);
        }
    }

    public async Task<DeploymentPackageImportResult> ImportAsync(
        string packagePath,
        string destinationDirectory,
        string password,
        CancellationToken cancellationToken = default)
    {
        ValidatePasswordOrThrow(password);

        if (string.IsNullOrWhiteSpace(packagePath)
            || !File.Exists(packagePath))
        {
            throw new DeploymentPackageException(
                "The deployment package does not exist.");
        }

        // The whole file is read into memory by ReadPackageAsync, so the size is checked first.
        if (new FileInfo(packagePath).Length > MaximumPackageBytes)
        {
            throw new DeploymentPackageException(
                "The deployment package exceeds the supported size limit.");
        }

        if (string.IsNullOrWhiteSpace(destinationDirectory))
        {
            throw new DeploymentPackageException(
                "An extraction directory is required.");
        }

        // Refuse to reuse a non-empty extraction folder.
        if (Directory.Exists(destinationDirectory)
            && Directory.EnumerateFileSystemEntries(destinationDirectory).Any())
        {
            throw new DeploymentPackageException(
                "The package extraction folder is not empty. Choose an empty folder or remove the previous validation files and try again.");
        }

        var temporaryDirectory = Path.Combine(
            Path.GetTempPath(),
            "WorkspaceAdminTools",
            Guid.NewGuid().ToString("N"));

        var temporaryZipPath = Path.Combine(
            temporaryDirectory,
            "deployment.zip");

        Directory.CreateDirectory(temporaryDirectory);
        RestrictDirectoryPermissions(temporaryDirectory);

        try
        {
            var envelope = await ReadPackageAsync(
                packagePath,
                cancellationToken);

            // The salt comes from the package header, so the same password reproduces the key used
            // at export.
            var key = DeriveKey(password, envelope.Salt);
            var plaintext = new byte[envelope.Ciphertext.Length];

            try
            {
                using var aesGcm = new AesGcm(
                    key,
                    AuthenticationTagLength);

                aesGcm.Decrypt(
                    envelope.Nonce,
                    envelope.Ciphertext,
                    envelope.AuthenticationTag,
                    plaintext,
                    Magic);
            }
            catch (CryptographicException exception)
            {
                // AES-GCM reports a wrong key and altered data with the same failed tag check, so
                // the message names both causes.
                throw new DeploymentPackageException(
                    "The password is incorrect, or the package has been modified.",
                    exception);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(key);
            }

            try
            {
                // ZipFile needs a file to open, so the decrypted bytes go to the private temporary
                // folder and are then wiped from memory.
                await File.WriteAllBytesAsync(
                    temporaryZipPath,
                    plaintext,
                    cancellationToken);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }

            // Created only after decryption succeeded, so a wrong password does not create the
            // extraction folder.
            Directory.CreateDirectory(destinationDirectory);
            RestrictDirectoryPermissions(destinationDirectory);

            ExtractZipSafely(temporaryZipPath, destinationDirectory);

            var manifestPath = Path.Combine(
                destinationDirectory,
                "manifest.json");

            // The manifest must sit at the archive root; export always writes it there as the last
            // entry.
            if (!File.Exists(manifestPath))
            {
                throw new DeploymentPackageException(
                    "The package manifest is missing.");
            }

            var manifestJson = await File.ReadAllTextAsync(
                manifestPath,
                cancellationToken);

            var manifest = JsonSerializer.Deserialize<DeploymentPackageManifest>(
                manifestJson,
                JsonOptions);

            if (manifest is null)
            {
                throw new DeploymentPackageException(
                    "The package manifest is invalid.");
            }

            if (manifest.FormatVersion != CurrentFormatVersion)
            {
                throw new DeploymentPackageException(
                    $"Package manifest version {manifest.FormatVersion} " +
                    "is not supported by this version of WorkspaceAdminTools.");
            }

            // Listed after extraction, so the result includes manifest.json alongside the payload
            // files.
            var extractedFiles = Directory.GetFiles(
                    destinationDirectory,
                    "*",
                    SearchOption.AllDirectories)
                .Select(file => Path.GetRelativePath(
                    destinationDirectory,
                    file))
                .OrderBy(file => file)
                .ToArray();

            return new DeploymentPackageImportResult
            {
                ExtractionDirectory = Path.GetFullPath(destinationDirectory),
                Manifest = manifest,
                ExtractedFiles = extractedFiles
            };
        }
        catch (Exception exception)
            when (exception is not DeploymentPackageException)
        {
            throw new DeploymentPackageException(
                "Unable to open the encrypted deployment package. " +
                $"Reason: {exception.Message}",
                exception);
        }
        finally
        {
            TryDeleteDirectory(temporaryDirectory);
        }
    }

    private static DeploymentPackageManifest CreateManifest(
        IReadOnlyList<string>? includedItems)
    {
        // Falls back to the executing assembly when there is no entry assembly; a missing version
        // becomes "Unknown".
        var applicationAssembly =
            Assembly.GetEntryAssembly()
            ?? Assembly.GetExecutingAssembly();

        var applicationVersion =
            applicationAssembly
                .GetName()
                .Version
                ?.ToString()
            ?? "Unknown";

        // IncludesSecrets is set to true on every manifest; the included items are copied into a
        // new list, empty when none are given.
        return new DeploymentPackageManifest
        {
            ApplicationVersion = applicationVersion,
            CreatedAt = DateTimeOffset.Now,
            SourceOperatingSystem =
                RuntimeInformation.OSDescription,
            SourceArchitecture =
                RuntimeInformation.ProcessArchitecture.ToString(),
            IncludesSecrets = true,
            IncludedItems = includedItems?.ToList() ?? []
        };
    }

    private static void ValidatePasswordOrThrow(string password)
    {
        // All validation errors are reported together, one per line, in the exception message.
        var validation = DeploymentPasswordValidator.Validate(password);

        if (!validation.IsValid)
        {
            throw new DeploymentPackageException(
                string.Join(
                    Environment.NewLine,
                    validation.Errors));
        }
    }

    private static byte[] DeriveKey(
        string password,
        byte[] salt)
    {
        // PBKDF2 with HMAC-SHA256 and 600,000 iterations; the same password and salt always yield
        // the same 32-byte key.
        return Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            Pbkdf2Iterations,
            HashAlgorithmName.SHA256,
            EncryptionKeyLength);
    }

    private static async Task WritePackageAsync(
        string packagePath,
        byte[] salt,
        byte[] nonce,
        byte[] authenticationTag,
        byte[] ciphertext,
        CancellationToken cancellationToken)
    {
        // Layout: marker (10 bytes), version (1), iteration count (4, little-endian), salt (16),
        // nonce (12), tag (16), then ciphertext, so the ciphertext starts at offset 59.
        await using var stream = File.Create(packagePath);

        await stream.WriteAsync(Magic, cancellationToken);
        await stream.WriteAsync(new[] { CurrentFormatVersion }, cancellationToken);

        var iterationsBytes = new byte[sizeof(int)];
        // Little-endian is fixed explicitly so the count reads back identically on any platform.
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(
            iterationsBytes,
            Pbkdf2Iterations);

        await stream.WriteAsync(iterationsBytes, cancellationToken);
        await stream.WriteAsync(salt, cancellationToken);
        await stream.WriteAsync(nonce, cancellationToken);
        await stream.WriteAsync(authenticationTag, cancellationToken);
        await stream.WriteAsync(ciphertext, cancellationToken);
    }

    private static async Task<EncryptedPackageEnvelope> ReadPackageAsync(
        string packagePath,
        CancellationToken cancellationToken)
    {
        var packageBytes = await File.ReadAllBytesAsync(
            packagePath,
            cancellationToken);

        // 10 + 1 + 4 + 16 + 12 + 16 = 59 bytes of header. The check uses <=, so a file of exactly
        // 59 bytes, with empty ciphertext, is rejected as incomplete.
        var minimumLength =
            Magic.Length
            + 1
            + sizeof(int)
            + SaltLength
            + NonceLength
            + AuthenticationTagLength;

        if (packageBytes.Length <= minimumLength)
        {
            throw new DeploymentPackageException(
                "The deployment package is incomplete.");
        }

        ReadOnlySpan<byte> span = packageBytes;
        var offset = 0;

        var magic = span.Slice(offset, Magic.Length);

        // The marker is checked before anything else so unrelated files fail with a clear message
        // rather than a decryption error.
        if (!magic.SequenceEqual(Magic))
        {
            throw new DeploymentPackageException(
                "This is not a valid WorkspaceAdminTools package.");
        }

        offset += Magic.Length;

        var version = span[offset];
        offset++;

        if (version != CurrentFormatVersion)
        {
            throw new DeploymentPackageException(
                $"Package format version {version} " +
                $"is not supported.");
        }

        var iterations = System.Buffers.Binary.BinaryPrimitives
            .ReadInt32LittleEndian(
                span.Slice(offset, sizeof(int)));

        offset += sizeof(int);

        if (iterations != Pbkdf2Iterations)
        {
            throw new DeploymentPackageException(
                "The package uses unsupported encryption settings.");
        }

        // The slices are copied to arrays because the envelope outlives the span over
        // packageBytes.
        var salt = span.Slice(
            offset,
            SaltLength).ToArray();

        offset += SaltLength;

        var nonce = span.Slice(
            offset,
            NonceLength).ToArray();

        offset += NonceLength;

        var authenticationTag = span.Slice(
            offset,
            AuthenticationTagLength).ToArray();

        offset += AuthenticationTagLength;

        // Everything after the header is ciphertext; its length fixes the plaintext buffer size in
        // ImportAsync.
        var ciphertext = span[offset..].ToArray();

        return new EncryptedPackageEnvelope(
            salt,
            nonce,
            authenticationTag,
            ciphertext);
    }

    private static async Task CreateSnapshotZipAsync(
        string sourceDirectory,
        string zipPath,
        DeploymentPackageManifest manifest,
        IReadOnlySet<string> excludedTopLevelDirectories,
        CancellationToken cancellationToken)
    {
        var sourceRoot = Path.GetFullPath(sourceDirectory);
        // Opened with CreateNew so an existing file at this path causes an error rather than being
        // overwritten.
        await using var zipStream = new FileStream(
            zipPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None,
            bufferSize: 80 * 1024, useAsync: true);
        // leaveOpen keeps the FileStream alive until the archive, disposed first because it is
        // declared later, has written its central directory.
        using var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: true);

        foreach (var file in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Relative paths become entry names; backslashes are converted to '/', the separator
            // zip entries use.
            var relativePath = Path.GetRelativePath(sourceRoot, file);
            if (IsExcluded(relativePath, excludedTopLevelDirectories)) { continue; }

            // manifest.json is written by the snapshot itself.
            if (string.Equals(relativePath, "manifest.json", OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal))
            {
                continue;
            }

            var entry = archive.CreateEntry(
                relativePath.Replace(Path.DirectorySeparatorChar, '/'),
                CompressionLevel.Optimal);
            // In Create mode only one entry may be open at a time; the entry stream is disposed at
            // the end of each iteration before the next CreateEntry.
            await using var destination = entry.Open();
            try
            {
                // Sharing ReadWrite and Delete lets files that other processes hold open for
                // writing still be read.
                await using var source = new FileStream(
                    file, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete,
                    bufferSize: 80 * 1024, useAsync: true);
                await source.CopyToAsync(destination, cancellationToken);
            }
            catch (IOException exception)
            {
                throw new DeploymentPackageException(
                    $"Unable to snapshot '{relativePath}' for the automatic pre-import backup. " +
                    $"Close any process that has the file exclusively locked and try again. Reason: {exception.Message}",
                    exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new DeploymentPackageException(
                    $"Unable to read '{relativePath}' for the automatic pre-import backup. Reason: {exception.Message}",
                    exception);
            }
        }

        // The manifest is added after all files, so it is the last entry in the archive.
        var manifestEntry = archive.CreateEntry("manifest.json", CompressionLevel.Optimal);
        await using var manifestStream = manifestEntry.Open();
        await JsonSerializer.SerializeAsync(manifestStream, manifest, JsonOptions, cancellationToken);
    }

    private static void ExtractZipSafely(
        string zipPath,
        string destinationDirectory)
    {
        var destinationRoot = Path.GetFullPath(destinationDirectory);

        using var archive = ZipFile.OpenRead(zipPath);

        // The entry count comes from the central directory, so this check runs before any file is
        // written.
        if (archive.Entries.Count > MaximumEntryCount)
        {
            throw new DeploymentPackageException(
                "The package contains too many files.");
        }

        long totalExtractedBytes = 0;
        var normalizedPaths = new HashSet<string>(
            OperatingSystem.IsWindows()
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal);

        foreach (var entry in archive.Entries)
        {
            if (entry.Length > MaximumEntryBytes)
            {
                throw new DeploymentPackageException(
                    "The package contains a file that exceeds the supported size limit.");
            }

            // Sizes are the declared uncompressed lengths; checked arithmetic throws rather than
            // wrapping if the sum overflows a long.
            totalExtractedBytes = checked(
                totalExtractedBytes + entry.Length);

            if (totalExtractedBytes > MaximumExtractedBytes)
            {
                throw new DeploymentPackageException(
                    "The package expands beyond the supported size limit.");
            }

            // Zip entries made on Unix keep the file mode in the upper 16 bits; masking with
            // 0xF000 keeps the file-type bits, where 0xA000 marks a symbolic link.
            var externalAttributes =
                (entry.ExternalAttributes >> 16) & 0xF000;

            const int UnixSymbolicLinkMode = 0xA000;

            if (externalAttributes == UnixSymbolicLinkMode)
            {
                throw new DeploymentPackageException(
                    "The package contains an unsupported symbolic link.");
            }

            // GetFullPath resolves ".." segments. With root /tmp/out, the entry "../x" becomes
            // /tmp/x and fails the prefix test. Appending the separator to the root stops
            // /tmp/outside from passing as inside /tmp/out.
            var destinationPath = Path.GetFullPath(
                Path.Combine(
                    destinationRoot,
                    entry.FullName));

            if (!destinationPath.StartsWith(
                    destinationRoot + Path.DirectorySeparatorChar,
                    StringComparison.Ordinal)
                && !string.Equals(
                    destinationPath,
                    destinationRoot,
                    StringComparison.Ordinal))
            {
                throw new DeploymentPackageException(
                    "The package contains an unsafe file path.");
            }

            // Paths are compared after normalisation, case-insensitively on Windows, so "A.txt"
            // and "a.txt" collide there.
            if (!normalizedPaths.Add(destinationPath))
            {
                throw new DeploymentPackageException(
                    "The package contains duplicate file paths.");
            }

            // An entry whose name ends in '/' has an empty Name and stands for a directory.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(destinationPath);
                continue;
            }

            var destinationEntryDirectory = Path.GetDirectoryName(
                destinationPath);

            if (!string.IsNullOrWhiteSpace(destinationEntryDirectory))
            {
                Directory.CreateDirectory(destinationEntryDirectory);
            }

            // overwrite is allowed because the duplicate check above already guarantees each path
            // is written once.
            entry.ExtractToFile(
                destinationPath,
                overwrite: true);

            RestrictFilePermissions(destinationPath);
        }
    }

    private static bool IsExcluded(
        string relativePath,
        IReadOnlySet<string> excludedTopLevelDirectories)
    {
        // Splits on both separators and takes the first segment, so "logs/a.txt" yields "logs". A
        // top-level file named like an excluded folder is excluded too.
        var topLevel = relativePath.Split(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar)[0];

        return excludedTopLevelDirectories.Contains(topLevel);
    }

    private static void EnsureSourceContainsNoLinks(
        string sourceDirectory,
        IReadOnlySet<string> excludedTopLevelDirectories)
    {
        // Depth-first walk with an explicit stack. Only real directories are pushed, because any
        // reparse point throws before that test.
        var pending = new Stack<string>();
        pending.Push(sourceDirectory);

        while (pending.Count > 0)
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(
                         pending.Pop(),
                         "*",
                         SearchOption.TopDirectoryOnly))
            {
                var relative = Path.GetRelativePath(sourceDirectory, entry);
                // Excluded subtrees are skipped before their attributes are read, so links inside
                // them are allowed.
                if (IsExcluded(relative, excludedTopLevelDirectories)) { continue; }

                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new DeploymentPackageException(
                        "Deployment sources cannot contain symbolic links or filesystem junctions.");
                }
                if ((attributes & FileAttributes.Directory) != 0) { pending.Push(entry); }
            }
        }
    }

    private static void RestrictDirectoryPermissions(string directory)
    {
        // Windows is skipped here; on Unix the directory becomes owner-only read, write and
        // traverse (0700).
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        File.SetUnixFileMode(
            directory,
            UnixFileMode.UserRead
            | UnixFileMode.UserWrite
            | UnixFileMode.UserExecute);
    }

    private static void RestrictFilePermissions(string file)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        // Owner read and write only (0600); no change is made on Windows.
        File.SetUnixFileMode(
            file,
            UnixFileMode.UserRead
            | UnixFileMode.UserWrite);
    }

    /// <summary>
    /// Called from finally blocks, so it swallows every exception to avoid replacing the error
    /// already in flight.
    /// </summary>
    private static void TryDeleteDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch
        {
            // Cleanup is best effort.
        }
    }

    /// <summary>
    /// The parsed header fields and ciphertext, each copied out of the package bytes by
    /// ReadPackageAsync.
    /// </summary>
    private sealed record EncryptedPackageEnvelope(
        byte[] Salt,
        byte[] Nonce,
        byte[] AuthenticationTag,
        byte[] Ciphertext);
}
