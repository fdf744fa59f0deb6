namespace XCleaner.Abstractions;

/// <summary>탐색 진행 상태입니다.</summary>
public sealed record ScanProgress(
    string CurrentPath,
    int DirectoriesScanned,
    long BytesScanned,
    int FilesScanned = 0,
    double Percentage = 0,
    int CurrentUnit = 0,
    int TotalUnits = 0);
