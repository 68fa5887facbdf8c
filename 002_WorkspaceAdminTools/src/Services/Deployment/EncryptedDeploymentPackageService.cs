/*
 * Packs a directory tree into a single password-encrypted package file, and unpacks such a package
 * into an empty folder. Export refuses sources that contain links, zips every non-excluded file
 * plus a generated manifest.json in memory, encrypts the zip with AES-GCM under a PBKDF2-derived
 * key, and writes a header followed by the ciphertext. Protected credential files are read back to
 * their plain bytes before zipping. Import reads and checks the header, decrypts, extracts entries
 * under size, count, link and path checks, and stores recognised service-account content in
 * protected form. Key and plaintext buffers are zeroed after use, and other failures surface as
 * DeploymentPackageException.
 */
using System.Text;
using System.Text.Json;
using System.IO.Compression;
using System.Security.Cryptography;
using WorkspaceAdminTools.Models.Deployment;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Deployment;

public sealed class EncryptedDeploymentPackageService
{
    /// <summary>
    /// Wraps the secret store given to the constructor; export uses it to read protected credential
    /// files back to plain bytes, and extraction uses it to store recognised service-account
    /// content in protected form.
    /// </summary>
    private readonly ProtectedServiceAccountFiles _credentialFiles;

    /// <summary>
    /// Written as the single byte after the magic and compared on read; import also requires the
    /// manifest's FormatVersion to equal it.
    /// </summary>
    private const byte CurrentFormatVersion = 1;
    private const int SaltLength = 16;
    private const int NonceLength = 12;
    private const int AuthenticationTagLength = 16;
    private const int EncryptionKeyLength = 32;
    /// <summary>
    /// PBKDF2-SHA256 rounds; the count is also stored in the header, and the reader rejects any
    /// package whose stored count differs.
    /// </summary>
    private const int Pbkdf2Iterations = 600_000;
    /// <summary>
    /// The 1 GiB limit applies to the in-memory zip on export and to the package file on import;
    /// the 2 GiB total, the 512 MiB per entry (both declared uncompressed sizes) and the
    /// 50,000-entry count apply during extraction.
    /// </summary>
    private const long MaximumPackageBytes = 1024L * 1024 * 1024;
    private const long MaximumExtractedBytes = 2L * 1024 * 1024 * 1024;
    private const long MaximumEntryBytes = 512L * 1024 * 1024;
    private const int MaximumEntryCount = 50_000;

    /// <summary>
    /// Starts every package file and is also passed as AES-GCM associated data, so decryption fails
    /// unless the same bytes are supplied.
    /// </summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("DIRSYNCPKG");
    /// <summary>
    /// Indented output for the manifest written on export; case-insensitive property matching when
    /// it is read back on import.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Uses the current OS-protected secret store; the internal overload accepts any
    /// ILocalSecretStore.
    /// </summary>
    public EncryptedDeploymentPackageService() : this(OsProtectedSecretStore.Current) { }

    internal EncryptedDeploymentPackageService(ILocalSecretStore secrets)
        => _credentialFiles = new(secrets);

    /// <summary>
    /// Memory stream that overwrites the bytes it exposes with zeros when disposed, so zip and file
    /// content does not stay in a released buffer. Copies taken with ToArray are separate arrays
    /// and are zeroed by their callers.
    /// </summary>
    private sealed class ZeroingZipStream : MemoryStream
    {
        protected override void Dispose(bool disposing)
        {
            // TryGetBuffer exposes the used segment of the backing array, and it is cleared before
            // base disposal.
            if (TryGetBuffer(out var buffer))
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(buffer.AsSpan());
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Returns the package's full path, its size on disk and the sorted relative paths of the
    /// non-excluded source files. A password that fails validation, a missing source, or a blank or
    /// rootless destination is rejected before the temporary directory is made. After that point
    /// every failure, cancellation included, reaches the caller as a DeploymentPackageException.
    /// </summary>
    public async Task<DeploymentPackageExportResult> ExportDirectoryAsync(
        string sourceDirectory,
        string destinationPackagePath,
        string password,
        IReadOnlyList<string>? includedItems = null,
        CancellationToken cancellationToken = default,
        IReadOnlyCollection<string>? excludedTopLevelDirectories = null)
    {
        ValidatePasswordOrThrow(password);

        if (string.IsNullOrWhiteSpace(sourceDirectory) || !Directory.Exists(sourceDirectory))
        {
            throw new DeploymentPackageException("The deployment source directory does not exist.");
        }

        if (string.IsNullOrWhiteSpace(destinationPackagePath))
        {
            throw new DeploymentPackageException("A destination package path is required.");
        }

        // Resolving to a full path first lets a bare file name land in the current directory; a
        // root path has no parent, so the result is null and the destination is refused.
        var destinationDirectory = Path.GetDirectoryName(Path.GetFullPath(destinationPackagePath));

        if (string.IsNullOrWhiteSpace(destinationDirectory))
        {
            throw new DeploymentPackageException("The destination package directory is invalid.");
        }

        Directory.CreateDirectory(destinationDirectory);

        // Named with a fresh GUID, given restricted permissions, and removed in the finally block
        // whatever the outcome.
        var temporaryDirectory = Path.Combine(Path.GetTempPath(), "WorkspaceAdminTools", Guid.NewGuid().ToString("N"));

        _ = Path.Combine(temporaryDirectory, "deployment.zip");
        Directory.CreateDirectory(temporaryDirectory);
        RestrictDirectoryPermissions(temporaryDirectory);

        try
        {
            // Blank names are dropped and the rest trimmed and matched ignoring case, so " Logs "
            // excludes a top-level folder named "logs".
            HashSet<string> exclusions = (excludedTopLevelDirectories ?? Array.Empty<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Runs before zipping, so a link anywhere outside the excluded folders aborts the
            // export before any file is read.
            EnsureSourceContainsNoLinks(sourceDirectory, exclusions);
            var manifest = CreateManifest(includedItems);

            using (var zipMemory = new ZeroingZipStream())
            {
                await CreateSnapshotZipAsync(
                    sourceDirectory,
                    zipMemory,
                    manifest,
                    exclusions,
                    cancellationToken);

                // Checked after CreateSnapshotZipAsync returns. By then its archive has been
                // disposed and the central directory written, so Length is the complete zip size.
                if (zipMemory.Length > MaximumPackageBytes)
                {
                    throw new DeploymentPackageException(
                        "The deployment source exceeds the supported package size limit.");
                }

                // ToArray makes a copy; the stream's own buffer is zeroed on dispose, and this
                // copy is zeroed in the finally below.
                var zipBytes = zipMemory.ToArray();

                // Each export gets a fresh random salt and nonce, so the same password does not
                // yield the same key and nonce pair twice; both values are stored in the clear in
                // the header.
                var salt = RandomNumberGenerator.GetBytes(SaltLength);
                var nonce = RandomNumberGenerator.GetBytes(NonceLength);
                var key = DeriveKey(password, salt);
                var ciphertext = new byte[zipBytes.Length];
                var authenticationTag = new byte[AuthenticationTagLength];

                try
                {
                    using var aesGcm = new AesGcm(key, AuthenticationTagLength);

                    // The ciphertext is the same length as the zip, and the 16-byte tag
                    // authenticates both the ciphertext and the magic bytes passed as associated
                    // data.
                    aesGcm.Encrypt(
                        nonce,
                        zipBytes,
                        ciphertext,
                        authenticationTag,
                        Magic);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(key);
                    CryptographicOperations.ZeroMemory(zipBytes);
                }

                // The package is written beside the destination first and then moved over it with
                // overwrite, so an existing package is replaced only after the new file is
                // complete.
                var temporaryPackagePath = destinationPackagePath + ".tmp";

                await WritePackageAsync(
                    temporaryPackagePath,
                    salt,
                    nonce,
                    authenticationTag,
                    ciphertext,
                    cancellationToken);

                File.Move(temporaryPackagePath, destinationPackagePath, overwrite: true);
                RestrictFilePermissions(destinationPackagePath);

                // Re-enumerates the source after packaging with the same exclusions to report what
                // was included, sorted with the default string comparer.
                var includedFiles = Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories)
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
        }
        catch (DeploymentPackageException)
        {
            // Errors that are already DeploymentPackageException pass through unchanged. Anything
            // else, including OperationCanceledException, is wrapped with its message.
            throw;
        }
        catch (Exception exception)
        {
            throw new DeploymentPackageException(
                $"Unable to create the encrypted deployment package. Reason: {exception.Message}",
                exception);
        }
        finally
        {
            // TryDeleteDirectory swallows cleanup failures, so they never replace the real result
            // or exception.
            TryDeleteDirectory(temporaryDirectory);
        }
    }

    /// <summary>
    /// Records the entry assembly version, or the executing assembly's if there is no entry
    /// assembly, plus the local creation time, OS description, process architecture and the
    /// caller's item list. IncludesSecrets is set to true unconditionally, and export does write
    /// protected credential files in unprotected form.
    /// </summary>
    private static DeploymentPackageManifest CreateManifest(
        IReadOnlyList<string>? includedItems)
    {
        var assembly = System.Reflection.Assembly.GetEntryAssembly()
            ?? System.Reflection.Assembly.GetExecutingAssembly();

        // An assembly may carry no version; "Unknown" is stored instead.
        var assemblyVersion = assembly.GetName().Version?.ToString() ?? "Unknown";

        return new DeploymentPackageManifest
        {
            ApplicationVersion = assemblyVersion,
            CreatedAt = DateTimeOffset.Now,
            SourceOperatingSystem = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            SourceArchitecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
            IncludedItems = includedItems?.ToList() ?? new List<string>(),
            IncludesSecrets = true
        };
    }

    /// <summary>
    /// The destination must be empty or not yet exist, so extracted files, the manifest lookup and
    /// the reported file list cannot mix with earlier content. The whole package is read into
    /// memory, which is why the 1 GiB size check comes first. Returns the extraction folder, the
    /// parsed manifest and the sorted relative paths of every extracted file.
    /// </summary>
    public async Task<DeploymentPackageImportResult> ImportAsync(
        string packagePath,
        string destinationDirectory,
        string password,
        CancellationToken cancellationToken = default)
    {
        ValidatePasswordOrThrow(password);

        if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath))
        {
            throw new DeploymentPackageException("The deployment package does not exist.");
        }

        if (new FileInfo(packagePath).Length > MaximumPackageBytes)
        {
            throw new DeploymentPackageException(
                "The deployment package exceeds the supported size limit.");
        }

        if (string.IsNullOrWhiteSpace(destinationDirectory))
        {
            throw new DeploymentPackageException("An extraction directory is required.");
        }

        if (Directory.Exists(destinationDirectory)
            && Directory.EnumerateFileSystemEntries(destinationDirectory).Any())
        {
            throw new DeploymentPackageException(
                "The package extraction folder is not empty. Choose an empty folder or remove the previous validation files and try again.");
        }

        var temporaryDirectory = Path.Combine(Path.GetTempPath(), "WorkspaceAdminTools", Guid.NewGuid().ToString("N"));

        _ = Path.Combine(temporaryDirectory, "deployment.zip");
        Directory.CreateDirectory(temporaryDirectory);
        RestrictDirectoryPermissions(temporaryDirectory);

        try
        {
            // ReadPackageAsync checks the magic, format version and iteration count before any
            // time is spent on key derivation.
            var envelope = await ReadPackageAsync(packagePath, cancellationToken);
            var key = DeriveKey(password, envelope.Salt);
            var zipBytes = new byte[envelope.Ciphertext.Length];

            try
            {
                using var aesGcm = new AesGcm(key, AuthenticationTagLength);

                // A wrong password and altered package bytes both fail tag verification with
                // CryptographicException, so one message covers both cases.
                aesGcm.Decrypt(
                    envelope.Nonce,
                    envelope.Ciphertext,
                    envelope.AuthenticationTag,
                    zipBytes,
                    Magic);
            }
            catch (CryptographicException exception)
            {
                CryptographicOperations.ZeroMemory(zipBytes);
                throw new DeploymentPackageException(
                    "The password is incorrect, or the package has been modified.",
                    exception);
            }
            finally
            {
                // The key is zeroed on every path as soon as decryption finishes.
                CryptographicOperations.ZeroMemory(key);
            }

            try
            {
                // The destination is created and its permissions restricted before any file is
                // written into it.
                Directory.CreateDirectory(destinationDirectory);
                RestrictDirectoryPermissions(destinationDirectory);
                ExtractZipSafely(zipBytes, destinationDirectory);
            }
            finally
            {
                // The decrypted zip is zeroed whether extraction succeeds or throws part way
                // through.
                CryptographicOperations.ZeroMemory(zipBytes);
            }

            // The manifest is looked for only at the extraction root, where export places it as
            // the last zip entry.
            var manifestPath = Path.Combine(destinationDirectory, "manifest.json");

            if (!File.Exists(manifestPath))
            {
                throw new DeploymentPackageException("The package manifest is missing.");
            }

            var manifestJson = await File.ReadAllTextAsync(manifestPath, cancellationToken);
            var manifest = JsonSerializer.Deserialize<DeploymentPackageManifest>(
                manifestJson,
                JsonOptions);

            if (manifest is null)
            {
                throw new DeploymentPackageException("The package manifest is invalid.");
            }

            // Checked after extraction; the files already written are left in place when this
            // throws.
            if (manifest.FormatVersion != CurrentFormatVersion)
            {
                throw new DeploymentPackageException(
                    $"Package manifest version {manifest.FormatVersion} is not supported by this version of WorkspaceAdminTools.");
            }

            var extractedFiles = Directory.GetFiles(destinationDirectory, "*", SearchOption.AllDirectories)
                .Select(file => Path.GetRelativePath(destinationDirectory, file))
                .OrderBy(file => file)
                .ToArray();

            return new DeploymentPackageImportResult
            {
                ExtractionDirectory = Path.GetFullPath(destinationDirectory),
                Manifest = manifest,
                ExtractedFiles = extractedFiles
            };
        }
        catch (DeploymentPackageException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new DeploymentPackageException(
                $"Unable to open the encrypted deployment package. Reason: {exception.Message}",
                exception);
        }
        finally
        {
            TryDeleteDirectory(temporaryDirectory);
        }
    }

    /// <summary>
    /// Joins every validator error, one per line, into a single exception message.
    /// </summary>
    private static void ValidatePasswordOrThrow(string password)
    {
        var validation = DeploymentPasswordValidator.Validate(password);

        if (!validation.IsValid)
        {
            throw new DeploymentPackageException(string.Join(Environment.NewLine, validation.Errors));
        }
    }

    /// <summary>
    /// Stretches the password and 16-byte salt with 600,000 rounds of PBKDF2 over HMAC-SHA256 into
    /// a 32-byte AES-256 key. The same password and salt always give the same key, which is how
    /// import reproduces it from the stored salt.
    /// </summary>
    private static byte[] DeriveKey(string password, byte[] salt)
    {
        return Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            Pbkdf2Iterations,
            HashAlgorithmName.SHA256,
            EncryptionKeyLength);
    }

    /// <summary>
    /// Layout: magic, one version byte, the iteration count as a 4-byte little-endian int, the
    /// 16-byte salt, the 12-byte nonce, the 16-byte tag, then the ciphertext to the end of the
    /// file. ReadPackageAsync parses fields in the same order.
    /// </summary>
    private static async Task WritePackageAsync(
        string packagePath,
        byte[] salt,
        byte[] nonce,
        byte[] authenticationTag,
        byte[] ciphertext,
        CancellationToken cancellationToken)
    {
        // File.Create truncates any leftover temporary file of the same name.
        await using var stream = File.Create(packagePath);

        await stream.WriteAsync(Magic, cancellationToken);
        await stream.WriteAsync(new[] { CurrentFormatVersion }, cancellationToken);

        var iterations = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(iterations, Pbkdf2Iterations);

        await stream.WriteAsync(iterations, cancellationToken);
        await stream.WriteAsync(salt, cancellationToken);
        await stream.WriteAsync(nonce, cancellationToken);
        await stream.WriteAsync(authenticationTag, cancellationToken);
        await stream.WriteAsync(ciphertext, cancellationToken);
    }

    private static async Task<EncryptedPackageEnvelope> ReadPackageAsync(
        string packagePath,
        CancellationToken cancellationToken)
    {
        // The whole file is read at once; ImportAsync has already capped it at 1 GiB.
        var data = await File.ReadAllBytesAsync(packagePath, cancellationToken);

        // Header size: 10 magic bytes + 1 + 4 + 16 + 12 + 16 = 59. Because the check uses <=, a
        // package must carry at least one ciphertext byte.
        var minimumLength = Magic.Length + 1 + 4 + SaltLength + NonceLength + AuthenticationTagLength;

        if (data.Length <= minimumLength)
        {
            throw new DeploymentPackageException("The deployment package is incomplete.");
        }

        var span = data.AsSpan();

        if (!span[..Magic.Length].SequenceEqual(Magic))
        {
            throw new DeploymentPackageException("This is not a valid WorkspaceAdminTools package.");
        }

        var offset = Magic.Length;
        // With the 10-byte magic, the version sits at offset 10, iterations at 11–14, salt at
        // 15–30, nonce at 31–42 and tag at 43–58; ciphertext starts at 59.
        var formatVersion = span[offset];
        offset += 1;

        if (formatVersion != CurrentFormatVersion)
        {
            throw new DeploymentPackageException(
                $"Package format version {formatVersion} is not supported.");
        }

        var iterations = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(span.Slice(offset, 4));
        offset += 4;

        // Only the built-in count is accepted, so the stored value cannot raise or lower the
        // derivation cost.
        if (iterations != Pbkdf2Iterations)
        {
            throw new DeploymentPackageException("The package uses unsupported encryption settings.");
        }

        var salt = span.Slice(offset, SaltLength).ToArray();
        offset += SaltLength;

        var nonce = span.Slice(offset, NonceLength).ToArray();
        offset += NonceLength;

        var authenticationTag = span.Slice(offset, AuthenticationTagLength).ToArray();
        offset += AuthenticationTagLength;

        var ciphertext = span[offset..].ToArray();

        return new EncryptedPackageEnvelope(
            salt,
            nonce,
            authenticationTag,
            ciphertext);
    }

    /// <summary>
    /// Writes one zip entry per non-excluded file under the source, then manifest.json last.
    /// leaveOpen keeps the memory stream usable after the archive is disposed at method end, which
    /// is when the central directory is written.
    /// </summary>
    private async Task CreateSnapshotZipAsync(
        string sourceDirectory,
        Stream zipStream,
        DeploymentPackageManifest manifest,
        IReadOnlySet<string> excludedTopLevelDirectories,
        CancellationToken cancellationToken)
    {
        var sourceRoot = Path.GetFullPath(sourceDirectory);

        using var archive = new ZipArchive(
            zipStream,
            ZipArchiveMode.Create,
            leaveOpen: true);

        // Links were already refused by EnsureSourceContainsNoLinks, so this recursive enumeration
        // only meets real files and folders.
        foreach (var filePath in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var relativePath = Path.GetRelativePath(sourceRoot, filePath);

            if (IsExcluded(relativePath, excludedTopLevelDirectories))
            {
                continue;
            }

            // A root-level manifest.json in the source is skipped because the generated manifest
            // takes that name; a second entry with the same name would be refused as a duplicate
            // path on import. Case is ignored only on Windows.
            if (string.Equals(
                relativePath,
                "manifest.json",
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            {
                continue;
            }

            // Entry names use forward slashes on every platform; on Windows, "config\app.json"
            // becomes "config/app.json".
            var entry = archive.CreateEntry(
                relativePath.Replace(Path.DirectorySeparatorChar, '/'),
                CompressionLevel.Optimal);

            // In create mode an archive allows only one open entry stream at a time. This one is
            // disposed at the end of each loop pass, before the next CreateEntry.
            await using var destination = entry.Open();

            try
            {
                // Files that the credential store reports as protected are read back to their
                // unprotected bytes and written to the entry, and the buffer is then zeroed. The
                // continue skips the plain copy below.
                if (ManagedGoogleCredentialStore.IsProtected(filePath))
                {
                    var credential = await _credentialFiles.ReadAsync(filePath);

                    try
                    {
                        await destination.WriteAsync(credential, cancellationToken);
                    }
                    finally
                    {
                        System.Security.Cryptography.CryptographicOperations.ZeroMemory(credential);
                    }

                    continue;
                }

                // Shared read, write and delete access lets files held open by other processes
                // still be copied; only an exclusive lock raises the IOException handled below.
                await using var source = new FileStream(
                    filePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete,
                    bufferSize: 81920,
                    useAsync: true);

                await source.CopyToAsync(destination, cancellationToken);
            }
            catch (IOException exception)
            {
                // Read failures name the relative path; other exception types propagate to
                // ExportDirectoryAsync, which wraps them.
                throw new DeploymentPackageException(
                    $"Unable to snapshot '{relativePath}' for the automatic pre-import backup. Close any process that has the file exclusively locked and try again. Reason: {exception.Message}",
                    exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new DeploymentPackageException(
                    $"Unable to read '{relativePath}' for the automatic pre-import backup. Reason: {exception.Message}",
                    exception);
            }
        }

        // Written after all file entries so it is the last entry; the skip above keeps its name
        // unique.
        var manifestEntry = archive.CreateEntry("manifest.json", CompressionLevel.Optimal);

        await using var manifestStream = manifestEntry.Open();
        await JsonSerializer.SerializeAsync(manifestStream, manifest, JsonOptions, cancellationToken);
    }

    /// <summary>
    /// Header fields parsed by ReadPackageAsync, each a separate array copied out of the file
    /// buffer.
    /// </summary>
    private sealed record EncryptedPackageEnvelope(
        byte[] Salt,
        byte[] Nonce,
        byte[] AuthenticationTag,
        byte[] Ciphertext);

    /// <summary>
    /// Checks each entry before writing it: declared size, running total, Unix symlink mode,
    /// containment under the destination and uniqueness. A failure throws and leaves the entries
    /// already extracted on disk.
    /// </summary>
    private void ExtractZipSafely(byte[] zipBytes, string destinationDirectory)
    {
        var destinationRoot = Path.GetFullPath(destinationDirectory);

        using var input = new MemoryStream(zipBytes, writable: false);
        using var archive = new ZipArchive(
            input,
            ZipArchiveMode.Read);

        // Counted once from the central directory, before any entry is opened.
        if (archive.Entries.Count > MaximumEntryCount)
        {
            throw new DeploymentPackageException("The package contains too many files.");
        }

        long extractedBytes = 0;
        var extractedPaths = new HashSet<string>(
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

            // entry.Length is the uncompressed size declared in the archive. checked turns an
            // overflow of the running total into an OverflowException, which ImportAsync wraps.
            extractedBytes = checked(extractedBytes + entry.Length);

            if (extractedBytes > MaximumExtractedBytes)
            {
                throw new DeploymentPackageException(
                    "The package expands beyond the supported size limit.");
            }

            // Unix zip tools store the file mode in the upper 16 bits of the external attributes;
            // 0xF000 masks the file type, and 0xA000 is the symbolic-link type.
            if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000)
            {
                throw new DeploymentPackageException(
                    "The package contains an unsupported symbolic link.");
            }

            // GetFullPath resolves ".." segments, so an entry "../x" under root "/out" becomes
            // "/x" and fails the prefix check below.
            var destinationPath = Path.GetFullPath(
                Path.Combine(destinationRoot, entry.FullName));

            // The required prefix is the root plus a trailing separator, so a sibling such as
            // "/out2/a" does not pass as lying under "/out"; the root itself is allowed for a
            // directory entry that names it.
            if (!destinationPath.StartsWith(
                    Path.EndsInDirectorySeparator(destinationRoot)
                        ? destinationRoot
                        : destinationRoot + Path.DirectorySeparatorChar,
                    StringComparison.Ordinal)
                && !string.Equals(
                    destinationPath,
                    destinationRoot,
                    StringComparison.Ordinal))
            {
                throw new DeploymentPackageException("The package contains an unsafe file path.");
            }

            // Uses the OS's case rule, so "A.txt" and "a.txt" collide on Windows but not
            // elsewhere.
            if (!extractedPaths.Add(destinationPath))
            {
                throw new DeploymentPackageException("The package contains duplicate file paths.");
            }

            // An empty Name means the entry name ends in a slash and so denotes a directory; it is
            // created and skips the file-permission step.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(destinationPath);
                continue;
            }

            var destinationFileDirectory = Path.GetDirectoryName(destinationPath);

            if (!string.IsNullOrWhiteSpace(destinationFileDirectory))
            {
                Directory.CreateDirectory(destinationFileDirectory);
            }

            // Entries of 2 MiB or less are buffered so their content can be tested as a
            // service-account document; larger entries are extracted directly without that test.
            if (entry.Length <= 2L * 1024 * 1024)
            {
                using var memory = new ZeroingZipStream();
                using (var source = entry.Open())
                {
                    source.CopyTo(memory);
                }

                var content = memory.ToArray();

                try
                {
                    if (ManagedGoogleCredentialStore.IsServiceAccount(content))
                    {
                        // Matching content is stored through the secret store rather than written
                        // in plain; the async call is blocked on because this method is
                        // synchronous.
                        _credentialFiles.ProtectBytesAsync(content, destinationPath).GetAwaiter().GetResult();
                    }
                    else
                    {
                        File.WriteAllBytes(destinationPath, content);
                    }
                }
                finally
                {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(content);
                }
            }
            else
            {
                // overwrite is true, but the duplicate check above means no earlier entry in this
                // run has written the same path.
                entry.ExtractToFile(destinationPath, overwrite: true);
            }

            // Applied to every extracted file, protected or not.
            RestrictFilePermissions(destinationPath);
        }
    }

    /// <summary>
    /// Only the first path segment is compared, so "logs/a.txt" and a root-level file named "logs"
    /// both match "logs"; case handling follows the set's own comparer.
    /// </summary>
    private static bool IsExcluded(string relativePath, IReadOnlySet<string> excludedTopLevelDirectories)
    {
        var topLevel = relativePath.Split(
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar })[0];

        return excludedTopLevelDirectories.Contains(topLevel);
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack instead of recursion.
    /// </summary>
    private static void EnsureSourceContainsNoLinks(
        string sourceDirectory,
        IReadOnlySet<string> excludedTopLevelDirectories)
    {
        var directories = new Stack<string>();
        directories.Push(sourceDirectory);

        while (directories.Count > 0)
        {
            var directory = directories.Pop();

            foreach (var path in Directory.EnumerateFileSystemEntries(
                         directory,
                         "*",
                         SearchOption.TopDirectoryOnly))
            {
                var relativePath = Path.GetRelativePath(sourceDirectory, path);

                // Excluded top-level entries are neither checked nor descended into, matching the
                // snapshot, which skips them as well.
                if (IsExcluded(relativePath, excludedTopLevelDirectories))
                {
                    continue;
                }

                var attributes = File.GetAttributes(path);

                // Any reparse point, such as a symbolic link or a junction, aborts the export.
                // Because the check runs before a directory is pushed, the walk never follows a
                // link.
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new DeploymentPackageException(
                        "Deployment sources cannot contain symbolic links or filesystem junctions.");
                }

                if ((attributes & FileAttributes.Directory) != 0)
                {
                    directories.Push(path);
                }
            }
        }
    }

    /// <summary>
    /// Both wrappers delegate to LocalStoragePermissions; the temporary directory, the extraction
    /// folder, the package and each extracted file go through them.
    /// </summary>
    private static void RestrictDirectoryPermissions(string directory) =>
        LocalStoragePermissions.RestrictDirectory(directory);

    private static void RestrictFilePermissions(string file) =>
        LocalStoragePermissions.RestrictFile(file);

    /// <summary>
    /// Called from the finally blocks of export and import; a failed delete is ignored.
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
            // Do not fail backup or import because temporary extraction files could not be removed.
        }
    }
}
