/*
 * Checks the JSON save codec's strict schema and budget checks and how it lifts older schemas into
 * legacy profiles. Also checks the save repository's file lease, change detection, recovery file
 * and deletion backups, and the save schedule's timing and retry rules.
 */
using System.IO;

namespace CaveCrawlersTweaks.Tests;

/// <summary>The save codec, the repository and the save schedule.</summary>
public class SaveTests
{
    private static readonly string Account = SoloLevelingSaveCodec.ProfileKey(1UL);

    /// <summary>
    /// Files the profile under the key built from its account and id, the pairing that Encode
    /// checks.
    /// </summary>
    private static SoloLevelingSaveDocument Document(SoloLevelingSaveProfile profile)
    {
        var document = new SoloLevelingSaveDocument();
        document.Profiles.Add(SoloLevelingSaveCodec.ProfileKey(profile.AccountKey, profile.ProfileId), profile);
        return document;
    }

    /// <summary>
    /// At level 3 the budget is two level-ups of 5, which is 10 points: 5 free plus 5 invested.
    /// </summary>
    private static SoloLevelingSaveProfile Profile() => new()
    {
        AccountKey = Account, Name = "Hunter", Level = 3, FreePoints = 5, Investments = { ["ExtraDamage"] = 5 }
    };

    private static string TempSave() => Path.Combine(Directory.CreateTempSubdirectory("ccl-").FullName, "SoloLeveling.json");

    [Fact]
    public void Schema3RoundTripsAndExactFieldsAreRequired()
    {
        var bytes = SoloLevelingSaveCodec.Encode(Document(Profile()));
        var decoded = SoloLevelingSaveCodec.Decode(bytes).Profiles.Values.Single();
        Assert.Equal((3, 5L, 5L), (decoded.Level, decoded.FreePoints, decoded.Investments["ExtraDamage"]));

        var json = System.Text.Encoding.UTF8.GetString(bytes);
        // An unknown property is refused.
        Assert.Throws<InvalidDataException>(() => SoloLevelingSaveCodec.Decode(System.Text.Encoding.UTF8.GetBytes(json.Replace("\"SchemaVersion\"", "\"Extra\": 1, \"SchemaVersion\""))));
        // Leaving out IsLegacy is refused; every field must be present.
        Assert.Throws<InvalidDataException>(() => SoloLevelingSaveCodec.Decode(System.Text.Encoding.UTF8.GetBytes(json.Replace("\"IsLegacy\": false,", ""))));
        // A profile filed under another key than its account and id is refused.
        var moved = Document(Profile());
        // This second entry's random key does not match the profile's own id.
        moved.Profiles.Add(Account + ":" + Guid.NewGuid(), Profile());
        Assert.Throws<InvalidDataException>(() => SoloLevelingSaveCodec.Encode(moved));
    }

    [Fact]
    public void TheBudgetAuditAndTheStatIdsAreEnforced()
    {
        var profile = Profile();
        // 6 free + 5 invested exceeds the level 3 budget of 10.
        profile.FreePoints = 6;
        Assert.Throws<InvalidDataException>(() => SoloLevelingSaveCodec.Validate(profile));
        profile = Profile();
        // "Damage" is not an accepted investment id.
        profile.Investments = new() { ["Damage"] = 5 };
        Assert.Throws<InvalidDataException>(() => SoloLevelingSaveCodec.Validate(profile));
        profile = Profile();
        // Adding a retired entry for ExtraDamage also fails validation.
        profile.RetiredInvestments["ExtraDamage"] = 1;
        Assert.Throws<InvalidDataException>(() => SoloLevelingSaveCodec.Validate(profile));
    }

    [Fact]
    public void LegacySchemasBecomeAnUnselectedLegacyProfile()
    {
        var schema1 = "{\"SchemaVersion\":1,\"Profiles\":{\"" + Account + "\":{\"Level\":3,\"Xp\":10,\"FreePoints\":2,\"Investments\":{\"Dexterity\":3,\"ExtraDamage\":5}}}}";
        var document = SoloLevelingSaveCodec.Decode(System.Text.Encoding.UTF8.GetBytes(schema1));
        var legacy = document.Profiles.Values.Single();
        Assert.Equal(1, document.SourceSchemaVersion);
        // The 3 retired Dexterity points are refunded onto the 2 free ones, and the profile is
        // renamed and marked legacy.
        Assert.Equal(("Legacy Profile", true, 5L), (legacy.Name, legacy.IsLegacy, legacy.FreePoints));
        Assert.False(legacy.Investments.ContainsKey("Dexterity"));
        Assert.Equal(3, legacy.RetiredInvestments["Dexterity"]);

        var schema2 = "{\"SchemaVersion\":2,\"ProfileScope\":\"Account\",\"Profiles\":{\"" + Account + "\":{\"Level\":1,\"Xp\":0,\"FreePoints\":0,\"Investments\":{},\"RetiredInvestments\":{}}}}";
        Assert.True(SoloLevelingSaveCodec.Decode(System.Text.Encoding.UTF8.GetBytes(schema2)).Profiles.Values.Single().IsLegacy);
        // A schema 2 save is accepted only with the Account profile scope.
        Assert.Throws<InvalidDataException>(() => SoloLevelingSaveCodec.Decode(System.Text.Encoding.UTF8.GetBytes(schema2.Replace("\"Account\"", "\"Character\""))));
    }

    [Fact]
    public void TheRepositoryRefusesToOverwriteAFileChangedElsewhere()
    {
        var path = TempSave();
        using var repository = new SoloLevelingSaveRepository(path, _ => { });
        repository.Document.Profiles.Add(SoloLevelingSaveCodec.ProfileKey(Account, "a0000000-0000-0000-0000-000000000000"),
            new SoloLevelingSaveProfile { AccountKey = Account, ProfileId = "a0000000-0000-0000-0000-000000000000" });
        repository.Save();
        // Changing the file outside the repository makes the next Save throw rather than overwrite
        // the change.
        File.AppendAllText(path, " ");
        Assert.Throws<IOException>(() => repository.Save());
        Assert.EndsWith("} ", File.ReadAllText(path));
        File.Delete(path);
        // Once the file has been deleted, Save throws and does not recreate it.
        Assert.Throws<IOException>(() => repository.Save());
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void AnUnreadableSaveIsKeptAndWritingGoesToTheRecoveryFile()
    {
        var path = TempSave();
        File.WriteAllText(path, "garbage");
        var warnings = new List<string>();
        using (var repository = new SoloLevelingSaveRepository(path, warnings.Add))
        {
            Assert.True(repository.RecoveryMode);
            // In recovery mode Save writes to the .recovered.json file beside the save and leaves
            // the original untouched.
            repository.Save();
            // The lease keeps a second repository off the same file.
            Assert.Throws<IOException>(() => new SoloLevelingSaveRepository(path, _ => { }));
        }
        Assert.Equal("garbage", File.ReadAllText(path));
        Assert.True(File.Exists(path + ".recovered.json"));
        // A warning containing the checked text is reported through the callback.
        Assert.Contains(warnings, w => w.Contains("Modo de recuperação"));
        // An unreadable recovery file too disables persistence.
        File.WriteAllText(path + ".recovered.json", "garbage");
        Assert.Throws<InvalidDataException>(() => new SoloLevelingSaveRepository(path, _ => { }));
    }

    [Fact]
    public void ADeletionBackupMustMatchTheCurrentSave()
    {
        var path = TempSave();
        using var repository = new SoloLevelingSaveRepository(path, _ => { });
        var backup = repository.CreateVerifiedProfileDeletionBackup();
        // Asking again while the save is unchanged returns the same backup path.
        Assert.Equal(backup, repository.CreateVerifiedProfileDeletionBackup());
        File.WriteAllText(backup, "{}");
        // A backup that no longer matches the current save is refused.
        Assert.Throws<IOException>(() => repository.CreateVerifiedProfileDeletionBackup());
    }

    [Fact]
    public void TheScheduleSavesOneSecondAfterTheLastChangeOrThreeAfterTheFirst()
    {
        var schedule = new SoloLevelingSaveSchedule();
        int saves = 0;
        schedule.Mark(0);
        // Only 0.5 s have passed since the change, so there is no save yet.
        Assert.False(schedule.Flush(0.5, () => saves++));
        schedule.Mark(0.9); schedule.Mark(1.8); schedule.Mark(2.7);
        // The later marks keep pushing back the quiet second, and 2.9 is still within three
        // seconds of the first mark.
        Assert.False(schedule.Flush(2.9, () => saves++));
        // Three seconds after the first mark, the save happens although changes continue.
        Assert.True(schedule.Flush(3.0, () => saves++));
        schedule.Mark(10);
        // An immediate flush saves at once, making two saves in all.
        Assert.True(schedule.Flush(10, () => saves++, immediate: true));
        Assert.Equal(2, saves);
    }

    [Fact]
    public void AFailedSaveIsRetriedAfterFifteenSecondsOrAtShutdown()
    {
        var schedule = new SoloLevelingSaveSchedule();
        schedule.Mark(0);
        // The failed save propagates and leaves the schedule dirty.
        Assert.Throws<IOException>(() => schedule.Flush(5, () => throw new IOException(), immediate: true));
        Assert.True(schedule.Dirty);
        // At 19, only 14 s after the failure, even an immediate flush waits.
        Assert.False(schedule.Flush(19, () => { }, immediate: true));
        // A shutdown flush ignores the retry wait and clears the dirty flag.
        Assert.True(schedule.Flush(19, () => { }, immediate: true, shutdown: true));
        Assert.False(schedule.Dirty);
    }
}
