namespace ZalviRel.Core.Configuration.Settings;

/// <summary>
///     Helpers for secrets kept in files: restricting a written file to its owner, and resolving environment
///     variables that name a secret's file rather than carrying the value.
/// </summary>
public static class SecretFiles
{
    /// <summary>
    ///     Marks a variable whose value is the path of a file holding the secret, rather than the secret itself.
    /// </summary>
    public const string FilePointerSuffix = "__FILE";

    /// <summary>
    ///     Limits <paramref name="path"/> to reading and writing by its owner. Does nothing on Windows.
    /// </summary>
    public static void RestrictToOwner(string path)
    {
        // NTFS applies the parent directory's ACL: in a per-user profile it is already owner-only.
        if (OperatingSystem.IsWindows())
        {
            // Returns before the Unix call, which is not supported on Windows.
            return;
        }

        // Mode 0600: owner read and write only, no execute, nothing for group or others.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    /// <summary>
    ///     Resolves every <c>Key__FILE=path</c> pair among <paramref name="environment"/> into its secret key and
    ///     value, keeping the others out: the environment also carries unrelated variables, and only pairs whose
    ///     key ends in the mark are ours to resolve.
    /// </summary>
    /// <remarks>
    ///     A file that is missing or unreadable is skipped; any other failure propagates to the caller.
    /// </remarks>
    /// <param name="readFile">Reads a referenced file's contents.</param>
    public static IReadOnlyList<SecretValue> Resolve(
        IEnumerable<KeyValuePair<string, string>> environment,
        Func<string, string> readFile)
    {
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(readFile);

        var secrets = new List<SecretValue>();
        foreach (var (name, reference) in environment)
        {
            // Ordinal, so only the exact upper-case suffix counts; a blank path is skipped as if
            // the variable were unset.
            if (!name.EndsWith(FilePointerSuffix, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(reference))
            {
                continue;
            }

            string value;
            try
            {
                // Trimmed so a trailing newline left by an editor or shell is not part of the
                // secret; a file holding only whitespace yields an empty value, not a skip.
                value = readFile(reference).Trim();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The expected failure: the named file is missing or unreadable. Any other failure is the
                // caller's to report.
                continue;
            }

            // "S3__SecretKey__FILE" becomes "S3:SecretKey": the suffix is cut, then each remaining
            // double underscore becomes a colon, the .NET configuration nesting separator.
            var secretKey = name[..^FilePointerSuffix.Length].Replace("__", ":", StringComparison.Ordinal);
            secrets.Add(new SecretValue(secretKey, value));
        }

        return secrets;
    }
}

/// <summary>One resolved secret: its settings key (colon-nested) and the value it pointed at.</summary>
public sealed record SecretValue(string Key, string Value);
