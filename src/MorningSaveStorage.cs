/*
 * Stores typed save data as JSON inside an envelope that carries a version and a SHA-256 checksum
 * of the payload, with a ".bak" sibling file used for recovery. Read tries the main file first and
 * then the backup, and it remembers which names were served from the backup. Write checks that
 * memory so that a save made after a recovery does not rotate the damaged main file over the good
 * backup. Every write goes to a temporary file that is flushed to disk and then swapped in.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

/// <summary>
/// Owns save envelopes, checksums, atomic replacement and one-file recovery.
/// </summary>
public sealed class MorningSaveStorage {
    private const string BackupSuffix = ".bak";
    /// <summary>
    /// Files larger than 64 MiB fail before their contents are read, and they are then handled like
    /// any other corrupt candidate.
    /// </summary>
    private const long MaximumBytes = 64L * 1024L * 1024L;
    /// <summary>
    /// Envelopes with any other version fail validation in Read, so the backup is tried instead.
    /// </summary>
    private const int CurrentVersion = 1;

    private readonly string directory;

    // A recovered name keeps its damaged backup until the next successful write.
    private readonly System.Collections.Generic.HashSet<string> recoveredNames =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

    public MorningSaveStorage(string directory) {
        this.directory = directory;
    }

    /// <summary>
    /// A name that has only a backup still counts as existing, and Read will try to load that
    /// backup.
    /// </summary>
    public bool Exists(string name) {
        return File.Exists(Path.Combine(directory, name))
               || File.Exists(Path.Combine(directory, name + BackupSuffix));
    }

    public T Read<T>(string name) where T : class {
        string path = Path.Combine(directory, name);
        Exception readFailure = null;

        // The backup is consulted only when the main file is missing or fails validation. Only the
        // first failure is kept as the inner exception.
        foreach (string candidate in new[] { path, path + BackupSuffix }) {
            if (!File.Exists(candidate)) continue;
            try {
                if (new FileInfo(candidate).Length > MaximumBytes) {
                    throw new InvalidDataException("Save file is too large.");
                }
                string encoded = File.ReadAllText(candidate, Encoding.UTF8);
                Envelope envelope = JsonUtility.FromJson<Envelope>(encoded);
                // A null envelope, a wrong version, an empty payload or a checksum mismatch all
                // count as corruption. The checksum is recomputed over the payload string exactly
                // as it was stored.
                if (envelope == null || envelope.version != CurrentVersion
                    || string.IsNullOrEmpty(envelope.payload)
                    || !string.Equals(envelope.checksum, Hash(envelope.payload), StringComparison.Ordinal)) {
                    throw new InvalidDataException("Save checksum or format is invalid.");
                }
                T data = JsonUtility.FromJson<T>(envelope.payload);
                if (data == null) throw new InvalidDataException("Empty save data.");
                // Loading the main file clears the recovery flag for this name, and loading the
                // backup sets it. The flag decides whether the next Write rotates the backup.
                if (candidate == path) recoveredNames.Remove(name);
                else recoveredNames.Add(name);
                return data;
            } catch (Exception exception)
                when (exception is IOException or InvalidDataException or ArgumentException
                      or UnauthorizedAccessException) {
                // Only these exception types are caught. Any other exception leaves Read at once,
                // without the backup being tried.
                readFailure ??= exception;
            }
        }
        // Null means that neither file exists. If at least one file existed but none validated,
        // the caller gets an IOException, so a missing save and a broken save stay
        // distinguishable.
        if (readFailure != null) {
            throw new IOException("Could not read the save or its backup.", readFailure);
        }
        return null;
    }

    // Replacing a recovered file must not erase the known-good backup with the
    // corrupted current file.
    public void Write<T>(string name, T data, bool resetBackup = false) {
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, name);
        string payload = JsonUtility.ToJson(data);
        var envelope = new Envelope { payload = payload, checksum = Hash(payload) };
        string encoded = JsonUtility.ToJson(envelope);
        byte[] bytes = new UTF8Encoding(false).GetBytes(encoded); // No UTF-8 BOM.
        bool recovered = recoveredNames.Contains(name);
        // Normally File.Replace moves the old main file to ".bak" while it installs the new one.
        // After a recovery, passing null skips that step, which keeps the backup that was just
        // read successfully.
        WriteAtomic(path, recovered ? null : path + BackupSuffix, bytes);
        // The flag is cleared only after a successful write. If WriteAtomic throws, the flag stays
        // set.
        recoveredNames.Remove(name);
        // With resetBackup, the backup receives the same bytes as the new main file instead of
        // keeping the previous save.
        if (!resetBackup) return;
        // The current file is already the authoritative state. A failed
        // refresh of the backup is not a lost player action.
        try { WriteAtomic(path + BackupSuffix, null, bytes); }
        catch (Exception exception) {
            Debug.LogWarning("MorningSave: saved successfully, but could not refresh"
                             + " the recovery copy.\n" + exception);
        }
    }

    private static void WriteAtomic(string path, string backup, byte[] bytes) {
        // The temporary file has a fixed name next to the target. The finally block deletes it if
        // it still exists, for example after a failed replace.
        string temp = path + ".tmp";
        try {
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes through to disk before the swap, so the installed
                // file is not left pointing at unwritten data.
                stream.Flush(true);
            }
            // File.Replace requires the destination to exist, so the first save of a name uses
            // Move instead.
            if (File.Exists(path)) File.Replace(temp, path, backup, true);
            else File.Move(temp, path);
        } finally {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static string Hash(string text) {
        using (SHA256 sha256 = SHA256.Create()) {
            // The checksum is the Base64 text of the SHA-256 hash of the text's UTF-8 bytes.
            return Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }
    }

    [Serializable]
    private sealed class Envelope {
        public string checksum;
        public string payload;
        public int version = CurrentVersion;
    }
}
