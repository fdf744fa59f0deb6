using System.ComponentModel;

namespace XCleaner.App;

/// <summary>
/// 창 크기·위치, 왼쪽 창 너비, 선택한 드라이브, 정리 목록의 열 너비와 정렬입니다. 주 창이 닫힐 때와 드라이브를 바꿀 때 저장합니다.
/// </summary>
public sealed class UserSettings
{
    /// <summary>
    /// A UserSettings object with zero sizes and null positions means nothing was saved. Load
    /// returns such an object when the file is missing or unreadable.
    /// </summary>
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public double? WindowTop { get; set; }
    public double? WindowLeft { get; set; }
    public bool IsMaximized { get; set; }
    public double LeftPaneWidth { get; set; }
    public string? SelectedDrive { get; set; }
    public Dictionary<string, double> ColumnWidths { get; set; } = new();
    public string? SortColumn { get; set; }
    public ListSortDirection? SortDirection { get; set; }
}
