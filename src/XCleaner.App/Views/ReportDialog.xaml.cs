using System.Windows;
using XCleaner.Abstractions;
using XCleaner.App.ViewModels;

namespace XCleaner.App.Views;

/// <summary>정리가 끝난 뒤 지운 개수, 확보한 용량, 실패한 항목과 그 이유, 삭제 기록 파일의 경로를 보입니다.</summary>
public partial class ReportDialog : Window
{
    public ReportDialog(DeletionReport report)
    {
        InitializeComponent();
        // The cancellation note and the failure count are added only when they apply. The trailing
        // colon introduces the failure list bound below.
        SummaryText.Text = $"{report.SucceededCount:N0}개 항목을 정리해 {MainViewModel.FormatSize(report.FreedBytes)}를 확보했습니다." +
                           (report.Cancelled ? " 중간에 취소되었습니다." : string.Empty) +
                           (report.Failures.Count > 0 ? $" 정리하지 못한 항목 {report.Failures.Count:N0}개:" : string.Empty);
        FailureList.ItemsSource = report.Failures;
        AuditPathText.Text = string.IsNullOrEmpty(report.LogFilePath) ? "기록 파일을 남기지 못했습니다." : report.LogFilePath;
    }
}
