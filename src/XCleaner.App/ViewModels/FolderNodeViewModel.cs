/*
 * Wraps a FolderNode tree in view-model nodes for a tree view. Each node copies the model's sizes
 * and file count, computes its share of its parent's size, and builds its children largest first.
 * ApplyPatternFilter runs from any node down through its whole subtree. A node stays undimmed and
 * is expanded when it or any descendant matches the pattern.
 */
using System.Collections.ObjectModel;
using System.Linq;
using XCleaner.Abstractions;
using XCleaner.Core;

namespace XCleaner.App.ViewModels;

/// <summary>
/// 탐색된 디렉토리 노드의 ViewModel.
/// 하위 폴더는 크기 내림차순으로 트리에 구성됩니다.
/// </summary>
public sealed class FolderNodeViewModel : ViewModelBase
{
    private bool _isExpanded;
    private bool _isSelected;
    private bool _isMatchingFilter;
    private bool _isDimmed;

    public ObservableCollection<FolderNodeViewModel> Children { get; } = new();

    public FolderNodeViewModel(FolderNode model, long parentTotalBytes = 0)
    {
        Model = model;
        Path = model.Path;
        // An empty model name falls back to the full path.
        Name = string.IsNullOrEmpty(model.Name) ? model.Path : model.Name;
        TotalSizeBytes = model.TotalSizeBytes;
        CleanableBytes = model.CleanableBytes;
        TotalFileCount = model.TotalFileCount;
        // A root built with the default parent total of 0 shows 100. For example, a 250-byte
        // folder under a 1000-byte parent gives 25.0.
        PercentageOfParent = parentTotalBytes > 0 ? (double)model.TotalSizeBytes / parentTotalBytes * 100.0 : 100.0;

        // Each child gets this node's total as its parent total, so the constructor recurses
        // through the entire model tree.
        foreach (var child in model.Children.OrderByDescending(c => c.TotalSizeBytes))
        {
            Children.Add(new FolderNodeViewModel(child, model.TotalSizeBytes));
        }
    }

    public FolderNode Model { get; }
    public string Path { get; }
    public string Name { get; }
    public long TotalSizeBytes { get; }
    public long CleanableBytes { get; }
    public bool HasCleanable => CleanableBytes > 0;
    public int TotalFileCount { get; }
    public double PercentageOfParent { get; }

    public string FormattedTotalSize => FormatSize(TotalSizeBytes);
    public string FormattedCleanableSize => CleanableBytes > 0 ? FormatSize(CleanableBytes) : string.Empty;

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetField(ref _isExpanded, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    /// <summary>
    /// 현재 폴더명이나 경로가 검색 패턴에 매칭되었는지 여부
    /// </summary>
    public bool IsMatchingFilter
    {
        get => _isMatchingFilter;
        set => SetField(ref _isMatchingFilter, value);
    }

    /// <summary>
    /// 검색 패턴에 매칭되지 않는 비관련 폴더 흐리게 표시 여부 (하위 자손 노드도 매칭되지 않을 때 활성화)
    /// </summary>
    public bool IsDimmed
    {
        get => _isDimmed;
        set => SetField(ref _isDimmed, value);
    }

    /// <summary>
    /// 트리 노드 검색 패턴 필터 재귀 탐색
    /// </summary>
    public bool ApplyPatternFilter(string? pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            IsMatchingFilter = false;
            IsDimmed = false;
            foreach (var child in Children)
            {
                child.ApplyPatternFilter(null);
            }
            // An empty pattern clears the match and dim flags on every node and counts each one as
            // included. Expansion is left as it was.
            return true;
        }

        bool isMatch = PatternMatcher.MatchesFolderPattern(Name, pattern) ||
                       PatternMatcher.MatchesFolderPattern(Path, pattern);

        bool hasMatchingDescendant = false;
        // Every child is visited, even after a match is found, so no branch keeps flags from an
        // earlier pattern.
        foreach (var child in Children)
        {
            if (child.ApplyPatternFilter(pattern))
            {
                hasMatchingDescendant = true;
            }
        }

        bool isIncluded = isMatch || hasMatchingDescendant;
        IsMatchingFilter = isMatch;
        IsDimmed = !isIncluded;

        // The filter only ever sets expansion to true, so nodes opened by an earlier search stay
        // open.
        if (hasMatchingDescendant || isMatch)
        {
            IsExpanded = true;
        }

        return isIncluded;
    }

    private static string FormatSize(long bytes)
    {
        // Sizes use 1024-based units with two decimals. For example, 1536 bytes gives "1.50 KB",
        // while 1023 bytes stays "1023 B".
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
        if (bytes >= 1024L * 1024) return $"{bytes / (1024.0 * 1024):F2} MB";
        if (bytes >= 1024L) return $"{bytes / 1024.0:F2} KB";
        return $"{bytes} B";
    }
}
