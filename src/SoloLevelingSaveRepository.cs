/*
 * Stores per-account progression profiles as a versioned JSON save file. SoloLevelingSaveCodec
 * checks each document's structure and point budget, serializes it, and decodes it, moving schema
 * 1 and 2 files into the schema 3 layout. SoloLevelingSaveRepository holds an exclusive lock file
 * and loads the primary file, falling back to a recovery file or a .bak copy. It saves through a
 * temp file that replaces the target only while the target's SHA-256 still matches the bytes last
 * read or written. SoloLevelingSaveSchedule turns dirty marks into delayed save calls and backs
 * off after a failed save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CaveCrawlersTweaks;

internal sealed class SoloLevelingSaveDocument
{
    public int SchemaVersion { get; set; } = SoloLevelingSaveCodec.SchemaVersion;
    public string ProfileScope { get; set; } = SoloLevelingSaveCodec.ProfileScope;
    /// <summary>
    /// Internal, so the serializer with default options neither writes nor reads it; it records
    /// which schema the data was decoded from, and Decode and Save set it.
    /// </summary>
    internal int SourceSchemaVersion { get; set; } = SoloLevelingSaveCodec.SchemaVersion;
    /// <summary>
    /// Keys must equal ProfileKey(AccountKey, ProfileId) of their profile, as Validate enforces.
    /// </summary>
    public Dictionary<string, SoloLevelingSaveProfile> Profiles { get; set; } = new(System.StringComparer.Ordinal);
}
internal sealed class SoloLevelingSaveProfile
{
    public string AccountKey { get; set; } = "";
    /// <summary>
    /// The default is a fresh GUID in "D" format, the only format ValidateProfile accepts.
    /// </summary>
    public string ProfileId { get; set; } = System.Guid.NewGuid().ToString("D");
    public string Name { get; set; } = "Hunter Profile";
    public bool IsLegacy { get; set; }
    public int Level { get; set; } = 1;
    public double Xp { get; set; }
    public long FreePoints { get; set; }
    public Dictionary<string, long> Investments { get; set; } = new(System.StringComparer.Ordinal);
    public Dictionary<string, long> RetiredInvestments { get; set; } = new(System.StringComparer.Ordinal);
    internal ProgressionSnapshot Snapshot => new(Level, Xp, SoloLevelingSaveCodec.RequiredXp(Level), FreePoints);
    /// <summary>
    /// Both investment dictionaries are rebuilt, so editing the copy's investments leaves this
    /// profile unchanged.
    /// </summary>
    internal SoloLevelingSaveProfile Copy() => new()
    {
        AccountKey = AccountKey, ProfileId = ProfileId, Name = Name,
        IsLegacy = IsLegacy, Level = Level, Xp = Xp, FreePoints = FreePoints,
        Investments = new(Investments, System.StringComparer.Ordinal),
        RetiredInvestments = new(RetiredInvestments, System.StringComparer.Ordinal)
    };
}
internal static class SoloLevelingSaveCodec
{
    internal const int SchemaVersion = 3;
    internal const string ProfileScope = "ExplicitAccountProfiles";
    internal const int MaxBytes = 1024 * 1024;
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, MaxDepth = 12 };
    /// <summary>
    /// Hashes a fixed prefix plus the decimal account number into 64 uppercase hex characters, the
    /// form IsHash accepts as an account key.
    /// </summary>
    internal static string ProfileKey(ulong account)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes("CaveCrawlersTweaks/SoloLeveling/account/v1:" + account.ToString(CultureInfo.InvariantCulture));
        return System.Convert.ToHexString(SHA256.HashData(bytes));
    }
    /// <summary>
    /// Only the profile id is lowercased, so the account key must match its stored case exactly for
    /// Validate's key comparison to pass.
    /// </summary>
    internal static string ProfileKey(string accountKey, string profileId) => accountKey + ":" + profileId.ToLowerInvariant();
    internal static double RequiredXp(int level) => SoloLevelingXpCurve.Required(level);
    internal static void Validate(SoloLevelingSaveProfile profile) => ValidateProfile(profile, false);
    /// <summary>
    /// Each level above 1 earns 5 points, and FreePoints plus all current investments must equal
    /// that total. For example, Level 4 earns 15, so FreePoints 5 with investments summing to 10
    /// passes. legacyDexterity admits a "Dexterity" entry even when it is not a known stat, and
    /// lifts its +100 cap.
    /// </summary>
    private static void ValidateProfile(SoloLevelingSaveProfile profile, bool legacyDexterity)
    {
        if (profile is null || !IsHash(profile.AccountKey) || !System.Guid.TryParseExact(profile.ProfileId, "D", out _) ||
            string.IsNullOrWhiteSpace(profile.Name) || profile.Name.Length > 32 || profile.Name.Any(char.IsControl) ||
            !SoloLevelingXpCurve.ValidSavedXp(profile.Level, profile.Xp) ||
            profile.FreePoints < 0 || profile.Investments is null || profile.RetiredInvestments is null)
            throw new InvalidDataException("Invalid profile metadata or progression values.");
        long earned = checked((profile.Level - 1L) * 5L), invested = 0;
        foreach (var item in profile.Investments)
        {
            // Every key must be a known stat (or Dexterity in legacy mode), and no single value
            // may fall below zero or exceed the points earned.
            if ((!SoloLevelingStatRules.Steps.ContainsKey(item.Key) && (!legacyDexterity || item.Key != "Dexterity")) ||
                item.Value < 0 || item.Value > earned) throw new InvalidDataException("Invalid or unsupported investment.");
            invested = checked(invested + item.Value);
            // The cap applies only in strict mode, where Dexterity can appear only if it is a
            // known stat.
            if (item.Key == "Dexterity" && !legacyDexterity && item.Value > 100)
                throw new InvalidDataException("Permanent Dexterity exceeds the native +100 limit.");
        }
        // Retired entries may hold only Dexterity and are audited for range but left out of the
        // budget sum.
        if (profile.RetiredInvestments.Any(p => p.Key != "Dexterity" || p.Value < 0 || p.Value > earned) ||
            checked(profile.FreePoints + invested) != earned) throw new InvalidDataException("Point budget or retired-investment audit is invalid.");
    }
    internal static void Validate(SoloLevelingSaveDocument document)
    {
        // Caps a document at 512 profiles.
        if (document is null || document.SchemaVersion != SchemaVersion || document.ProfileScope != ProfileScope || document.Profiles is null || document.Profiles.Count > 512)
            throw new InvalidDataException("Unsupported schema or profile count.");
        // Profiles uses ordinal keys, so two keys differing only in case could both exist; this
        // case-insensitive set rejects that.
        var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in document.Profiles)
        {
            Validate(pair.Value);
            if (pair.Key != ProfileKey(pair.Value.AccountKey, pair.Value.ProfileId) || !identities.Add(pair.Key))
                throw new InvalidDataException("Profile key does not match account and UUID.");
        }
    }
    /// <summary>
    /// Validation runs before serializing, so an invalid document is never turned into bytes; the
    /// size limit is checked on the result.
    /// </summary>
    internal static byte[] Encode(SoloLevelingSaveDocument document)
    {
        Validate(document);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(document, Options);
        if (bytes.Length > MaxBytes) throw new InvalidDataException("Save too large.");
        return bytes;
    }
    /// <summary>
    /// A structural pass over a JsonDocument first demands the exact field set for the file's
    /// schema, rejecting unknown, missing or repeated fields. Only then is the file deserialized,
    /// either directly for schema 3 or through LegacyDocument and migration.
    /// </summary>
    internal static SoloLevelingSaveDocument Decode(byte[] bytes)
    {
        if (bytes.Length > MaxBytes) throw new InvalidDataException("Save too large.");
        using var doc = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = Options.MaxDepth });
        // A missing or non-integer SchemaVersion throws from GetProperty or GetInt32 rather than
        // InvalidDataException.
        int schema = doc.RootElement.GetProperty("SchemaVersion").GetInt32();
        if (schema < 1 || schema > SchemaVersion) throw new InvalidDataException("Unsupported schema.");
        if (schema == 1) ExactProperties(doc.RootElement, "SchemaVersion", "Profiles");
        else if (schema == 2) ExactProperties(doc.RootElement, "SchemaVersion", "ProfileScope", "Profiles");
        else ExactProperties(doc.RootElement, "SchemaVersion", "ProfileScope", "Profiles");
        var profiles = doc.RootElement.GetProperty("Profiles");
        // Passing an object's own names only rejects repeated names and non-object values, since
        // every name is expected.
        ExactProperties(profiles, profiles.EnumerateObject().Select(p => p.Name).ToArray());
        foreach (var profile in profiles.EnumerateObject())
        {
            if (schema == 1) ExactProperties(profile.Value, "Level", "Xp", "FreePoints", "Investments");
            else if (schema == 2)
            {
                ExactProperties(profile.Value, "Level", "Xp", "FreePoints", "Investments", "RetiredInvestments");
                var retired = profile.Value.GetProperty("RetiredInvestments");
                ExactProperties(retired, retired.EnumerateObject().Select(p => p.Name).ToArray());
            }
            else
            {
                ExactProperties(profile.Value, "AccountKey", "ProfileId", "Name", "IsLegacy", "Level", "Xp", "FreePoints", "Investments", "RetiredInvestments");
                var currentInvestments = profile.Value.GetProperty("Investments");
                ExactProperties(currentInvestments, currentInvestments.EnumerateObject().Select(p => p.Name).ToArray());
                var retired = profile.Value.GetProperty("RetiredInvestments");
                ExactProperties(retired, retired.EnumerateObject().Select(p => p.Name).ToArray());
            }
            var investments = profile.Value.GetProperty("Investments");
            ExactProperties(investments, investments.EnumerateObject().Select(p => p.Name).ToArray());
        }
        if (schema == SchemaVersion)
        {
            // SourceSchemaVersion is not stored in the JSON, so it is set by hand before the full
            // validation.
            var current = JsonSerializer.Deserialize<SoloLevelingSaveDocument>(bytes, Options) ?? throw new InvalidDataException("Empty save.");
            current.SourceSchemaVersion = SchemaVersion;
            Validate(current);
            return current;
        }
        // Legacy profiles lack the schema 3 identity fields; they deserialize with defaults that
        // the loop below overwrites.
        var legacy = JsonSerializer.Deserialize<LegacyDocument>(bytes, Options) ?? throw new InvalidDataException("Empty legacy save.");
        // Legacy files may hold at most 64 accounts, and schema 2 must carry the scope "Account";
        // schema 1 has no scope field to check.
        if (legacy.Profiles is null || legacy.Profiles.Count > 64 || (schema == 2 && legacy.ProfileScope != "Account")) throw new InvalidDataException("Invalid legacy account save.");
        var migrated = new SoloLevelingSaveDocument { SourceSchemaVersion = schema };
        foreach (var pair in legacy.Profiles)
        {
            // Legacy files are keyed by account hash, which becomes each profile's AccountKey.
            if (!IsHash(pair.Key)) throw new InvalidDataException("Legacy account key is invalid.");
            var profile = pair.Value ?? throw new InvalidDataException("Legacy profile is null.");
            if (schema == 1)
            {
                // Schema 1 is validated in legacy mode before Dexterity is removed, so the budget
                // is checked against the original investments. The refund then keeps the budget
                // balanced: with Level 3 (10 earned), 4 free and Dexterity 6, the result is 10
                // free, no investments and retired Dexterity 6.
                profile.AccountKey = pair.Key; profile.ProfileId = System.Guid.NewGuid().ToString("D"); profile.Name = "Legacy Profile"; profile.IsLegacy = true;
                profile.RetiredInvestments = new(StringComparer.Ordinal);
                ValidateProfile(profile, true);
                // A Dexterity value of zero is removed without being recorded as retired.
                if (profile.Investments.Remove("Dexterity", out var dex) && dex > 0) { profile.FreePoints = checked(profile.FreePoints + dex); profile.RetiredInvestments["Dexterity"] = dex; }
            }
            else
            {
                profile.AccountKey = pair.Key; profile.ProfileId = System.Guid.NewGuid().ToString("D");
                profile.Name = "Legacy Profile";
                profile.IsLegacy = true;
                // Schema 2 already carries RetiredInvestments and is checked in strict mode, so
                // any Dexterity investment must be a known stat within the cap.
                ValidateProfile(profile, false);
            }
            migrated.Profiles.Add(ProfileKey(pair.Key, profile.ProfileId), profile);
        }
        // Revalidates the whole migrated document strictly, including schema 1 profiles after
        // their Dexterity was moved to free points.
        Validate(migrated); return migrated;
    }
    /// <summary>
    /// Accepts upper- or lowercase hex, 64 characters long.
    /// </summary>
    private static bool IsHash(string value) => value.Length == 64 && value.All(System.Uri.IsHexDigit);
    /// <summary>
    /// Every expected name must appear exactly once and no other name may appear; the count check
    /// finds missing names because repeats and unknowns were already rejected.
    /// </summary>
    private static void ExactProperties(JsonElement element, params string[] expected)
    {
        if (element.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Expected object.");
        var actual = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
            if (!actual.Add(property.Name) || !expected.Contains(property.Name, StringComparer.Ordinal)) throw new InvalidDataException("Duplicate or unknown field.");
        if (actual.Count != expected.Length) throw new InvalidDataException("Missing field.");
    }
    /// <summary>
    /// Reuses SoloLevelingSaveProfile for legacy entries so migration can fill in the missing
    /// fields on the same objects.
    /// </summary>
    private sealed class LegacyDocument
    {
        public int SchemaVersion { get; set; }
        public string ProfileScope { get; set; } = "";
        public Dictionary<string, SoloLevelingSaveProfile> Profiles { get; set; } = new(StringComparer.Ordinal);
    }
}

internal sealed class SoloLevelingSaveRepository : System.IDisposable
{
    private readonly string primary;
    /// <summary>
    /// Starts as the primary file and switches to the recovery file when the primary cannot be
    /// decoded.
    /// </summary>
    private string target;
    /// <summary>
    /// SHA-256 of the target's bytes as last read or written; null means none was adopted from the
    /// target, so Save will not overwrite an existing target.
    /// </summary>
    private byte[] expectedDigest;
    /// <summary>
    /// Raw bytes of a pre-schema-3 file, written to a separate backup before the first save
    /// replaces them.
    /// </summary>
    private byte[] legacyBytes;
    private readonly FileStream lease;
    private readonly System.Action<string> warn;
    internal SoloLevelingSaveDocument Document { get; private set; } = new();
    internal bool RecoveryMode { get; private set; }
    internal SoloLevelingSaveRepository(string path, System.Action<string> warn)
    {
        primary = System.IO.Path.GetFullPath(path); target = primary; this.warn = warn;
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(primary));
        // Opened with FileShare.None and held until Dispose, so a second repository on the same
        // path fails here.
        lease = new FileStream(primary + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Releases the lock before rethrowing so a failed load does not leave the lock file held.
        try { Load(); } catch { lease.Dispose(); throw; }
    }
    /// <summary>
    /// Checks the size before reading and again as bytes arrive, so a file that grows after the
    /// first check still cannot exceed MaxBytes.
    /// </summary>
    private static byte[] ReadBounded(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > SoloLevelingSaveCodec.MaxBytes) throw new InvalidDataException("Save too large.");
        using var memory = new MemoryStream(); var buffer = new byte[4096]; int count;
        while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            if (memory.Length + count > SoloLevelingSaveCodec.MaxBytes) throw new InvalidDataException("Save too large.");
            memory.Write(buffer, 0, count);
        }
        return memory.ToArray();
    }
    /// <summary>
    /// Tries the primary, recovery and .bak files in that order and returns the first that decodes,
    /// or an empty document. It takes no lock and keeps no digest.
    /// </summary>
    internal static SoloLevelingSaveDocument ReadOnlySnapshot(string path)
    {
        foreach (var candidate in new[] { path, path + ".recovered.json", path + ".bak" })
        {
            try
            {
                var bytes = ReadBounded(candidate);
                return SoloLevelingSaveCodec.Decode(bytes);
            }
            catch { }
        }
        return new();
    }
    /// <summary>
    /// A missing file returns false quietly; any other failure warns with only the exception type
    /// and returns false, leaving the file untouched.
    /// </summary>
    private bool TryRead(string path, out SoloLevelingSaveDocument document, out byte[] digest)
    {
        document = new(); digest = null;
        try
        {
            var bytes = ReadBounded(path);
            document = SoloLevelingSaveCodec.Decode(bytes);
            if (document.SourceSchemaVersion < SoloLevelingSaveCodec.SchemaVersion) legacyBytes = bytes;
            digest = SHA256.HashData(bytes);
            return true;
        }
        catch (FileNotFoundException) { return false; }
        catch (System.Exception ex)
        {
            warn("Save indisponível/inválido; conteúdo preservado. Tipo=" + ex.GetType().Name);
            return false;
        }
    }
    /// <summary>
    /// If the primary is valid, it is adopted along with its digest. If the primary is missing,
    /// .bak is adopted without a digest, so Save may create the primary. If the primary exists but
    /// is invalid, recovery mode sends writes to the recovery file. A valid recovery file is
    /// adopted with its digest, an invalid one stops loading, and a missing one falls back to .bak.
    /// </summary>
    private void Load()
    {
        bool exists;
        // Only a missing file counts as absent; other errors propagate out of the constructor.
        try { File.GetAttributes(primary); exists = true; }
        catch (FileNotFoundException) { exists = false; }
        if (exists)
        {
            if (TryRead(primary, out var current, out var digest)) { Document = current; expectedDigest = digest; return; }
        }
        else if (TryRead(primary + ".bak", out var backup, out _)) { Document = backup; }
        if (!exists) return;
        RecoveryMode = true; target = primary + ".recovered.json";
        if (TryRead(target, out var recovered, out var recoveredDigest)) { Document = recovered; expectedDigest = recoveredDigest; }
        else if (File.Exists(target)) throw new InvalidDataException("Recovery target invalid; persistence disabled.");
        else if (TryRead(primary + ".bak", out var fallback, out _)) Document = fallback;
        warn("Modo de recuperação: original preservado; novas gravações usam SoloLeveling.json.recovered.json.");
    }
    /// <summary>
    /// Encoding validates first, and the temp file is written through and flushed before the target
    /// is touched.
    /// </summary>
    internal void Save()
    {
        byte[] bytes = SoloLevelingSaveCodec.Encode(Document);
        string temp = target + ".tmp-" + System.Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            if (File.Exists(target))
            {
                var currentBytes = ReadBounded(target);
                // A digest mismatch means something else wrote the target since the last load or
                // save; throwing keeps that content, and finally removes the temp file.
                if (expectedDigest is null || !SHA256.HashData(currentBytes).SequenceEqual(expectedDigest)) throw new IOException("Save changed externally; refusing overwrite.");
                // The target must still decode before being replaced, and File.Replace keeps its
                // old content as .bak.
                SoloLevelingSaveCodec.Decode(currentBytes); PreserveLegacyBackup(); File.Replace(temp, target, target + ".bak");
            }
            else
            {
                // A digest with no file means the target was deleted after loading, so it is not
                // silently recreated.
                if (expectedDigest is not null) throw new IOException("Save removed externally; refusing recreation.");
                PreserveLegacyBackup();
                File.Move(temp, target);
            }
            // Only after a successful commit do the digest, schema marker and legacy bytes move
            // forward, so the legacy backup is written once.
            expectedDigest = SHA256.HashData(bytes);
            Document.SourceSchemaVersion = SoloLevelingSaveCodec.SchemaVersion;
            legacyBytes = null;
        }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
    }
    /// <summary>
    /// Names the backup by the first 16 hex characters of the encoded document's hash, so identical
    /// content reuses one file. An existing file must match byte for byte, and the path is returned
    /// only after read-back and decode succeed.
    /// </summary>
    internal string CreateVerifiedProfileDeletionBackup()
    {
        var bytes = SoloLevelingSaveCodec.Encode(Document);
        string suffix = System.Convert.ToHexString(SHA256.HashData(bytes)).Substring(0, 16);
        string backup = target + ".pre-profile-delete-" + suffix + ".bak";
        if (File.Exists(backup))
        {
            if (!ReadBounded(backup).SequenceEqual(bytes))
                throw new IOException("Existing profile-deletion backup does not match the current save.");
        }
        else
        {
            string temp = backup + ".tmp-" + System.Guid.NewGuid().ToString("N");
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                File.Move(temp, backup);
            }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
        }
        var verified = ReadBounded(backup);
        if (!verified.SequenceEqual(bytes)) throw new IOException("Profile-deletion backup verification failed.");
        SoloLevelingSaveCodec.Decode(verified);
        return backup;
    }
    /// <summary>
    /// Copies the committed bytes on disk, not the in-memory Document, over target.bak;
    /// File.Replace with a null backup discards the previous .bak.
    /// </summary>
    internal void RefreshRecoveryBackupFromCommittedState()
    {
        var bytes = ReadBounded(target);
        SoloLevelingSaveCodec.Decode(bytes);
        string backup = target + ".bak", temp = backup + ".tmp-" + System.Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            if (File.Exists(backup)) File.Replace(temp, backup, null);
            else File.Move(temp, backup);
            var verified = ReadBounded(backup);
            if (!verified.SequenceEqual(bytes)) throw new IOException("Committed recovery backup verification failed.");
            SoloLevelingSaveCodec.Decode(verified);
        }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
    }
    /// <summary>
    /// Sits beside the primary file and is named by the legacy bytes' hash; an existing file must
    /// match exactly, and otherwise CreateNew writes it.
    /// </summary>
    private void PreserveLegacyBackup()
    {
        if (legacyBytes is null) return;
        var path = primary + ".schema-legacy-" + System.Convert.ToHexString(SHA256.HashData(legacyBytes)).Substring(0,16) + ".bak";
        if (File.Exists(path)) { if (!ReadBounded(path).SequenceEqual(legacyBytes)) throw new IOException("Legacy backup mismatch; migration stopped."); return; }
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough); stream.Write(legacyBytes, 0, legacyBytes.Length); stream.Flush(true);
    }
    public void Dispose() => lease.Dispose();
}
/// <summary>
/// Delays saves until changes settle. Flush skips when clean, while backing off unless shutting
/// down, or, unless immediate, while the last change is under 1 and the first dirty mark under 3
/// time units old. Marks at 0 and 2.0 give no flush at 2.5, but a flush at 3.0 once the first mark
/// is 3 old.
/// </summary>
internal sealed class SoloLevelingSaveSchedule
{
    private double firstDirty, lastChange, retryAt;
    internal bool Dirty { get; private set; }
    internal void Reset() { Dirty = false; firstDirty = lastChange = retryAt = 0; }
    /// <summary>
    /// firstDirty is set only on the first mark after a clean state, so repeated marks cannot push
    /// a flush past 3 units.
    /// </summary>
    internal void Mark(double now) { if (!Dirty) firstDirty = now; Dirty = true; lastChange = now; }
    internal bool Flush(double now, System.Action save, bool immediate = false, bool shutdown = false)
    {
        if (!Dirty || (!shutdown && now < retryAt) || (!immediate && now - lastChange < 1 && now - firstDirty < 3)) return false;
        // On failure Dirty stays true and retries wait 15 units, unless shutting down, while the
        // exception still reaches the caller.
        try { save(); Dirty = false; retryAt = 0; return true; }
        catch { retryAt = now + 15; throw; }
    }
}
