using System.Windows;
using XCleaner.App.ViewModels;

namespace XCleaner.App.Views;

/// <summary>삭제하기 전에 항목 수와 크기를 보이고, 휴지통으로 보낼지 묻습니다.</summary>
public partial class DeletionDialog : Window
{
    public DeletionDialog(IReadOnlyList<CleanupItemViewModel> items)
    {
        InitializeComponent();
        // The size is the sum of SizeBytes over the given items. An empty list shows zero items
        // and a zero size.
        SummaryText.Text = $"선택한 {items.Count:N0}개 항목({MainViewModel.FormatSize(items.Sum(i => i.SizeBytes))})을 삭제합니다.";
    }

    /// <summary>휴지통으로 보낼지 여부입니다 (처음에는 켜져 있습니다).</summary>
    public bool UseRecycleBin => RecycleBinCheck.IsChecked == true;

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
