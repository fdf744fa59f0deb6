/*
 * Loads and saves UserSettings as indented JSON in one file under the local application data
 * folder. Read failures fall back to defaults, and write failures are dropped, so neither reaches
 * the caller.
 */
using System.IO;
using System.Text.Json;
using XCleaner.Diagnostics;
using ZalnoRel.Report.Client;

namespace XCleaner.App;

/// <summary>
/// <see cref="UserSettings"/>를 %LocalAppData%\zalnoRel\xcleaner\settings.json에 JSON으로 읽고 씁니다.
/// </summary>
public static class UserSettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "zalnoRel", "xcleaner", "settings.json");

    /// <summary>저장된 설정을 읽습니다. 파일이 없거나 깨졌으면 기본값입니다.</summary>
    public static UserSettings Load()
    {
        try
        {
            // A missing file throws FileNotFoundException, an IOException, and lands in the catch
            // below. A file holding only the JSON literal null deserializes to null, which also
            // becomes a fresh default object.
            return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(FilePath), Options) ?? new UserSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new UserSettings();
        }
    }

    /// <summary>설정을 저장합니다. 쓰지 못하면 이번 설정만 잃습니다.</summary>
    public static void Save(UserSettings settings)
    {
        try
        {
            // The folder is created first because WriteAllText does not create missing
            // directories. The log entry is written only after the file write succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Options));
            App.Log.Write(BinaryLogLevel.Information, LogEvents.SettingsChanged, LogCategories.Settings, "Settings saved");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 설정 저장은 최선만 다합니다
        }
    }
}
