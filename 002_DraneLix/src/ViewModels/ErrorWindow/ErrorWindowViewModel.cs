/*
 * View model for an error dialog. It exposes an ErrorReport as bindable title, summary, details
 * and context. Its commands copy the report text, save it as a timestamped log beside the
 * executable, or close through an externally assigned callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraneLix.DTO;
using DraneLix.Services;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace DraneLix.ViewModels.ErrorWindow;

public partial class ErrorWindowViewModel : ObservableObject
{
    public ErrorReport Report { get; }

    [ObservableProperty]
    private string context;

    public Action? CloseAction { get; set; }

    public ErrorWindowViewModel(ErrorReport report)
    {
        Report = report;
        Title = LocalizationManager.GetString("Error_Header_Title");
        // Writes the backing fields directly, so no property-change notifications fire during
        // construction; a null report title becomes an empty summary.
        summary = report.Title ?? "";
        details = report.ToString();
        context = report.Context;
    }

    [ObservableProperty]
    private string details = string.Empty;

    [ObservableProperty]
    private string summary = string.Empty;

    [ObservableProperty]
    private string title = LocalizationManager.GetString("Error_Header_Title");

    [RelayCommand]
    private void Copy()
    {
        try
        {
            // Clipboard failures are swallowed, so this command never throws.
            Clipboard.SetText(Report.ToString());
        }
        catch
        {
            /* ignore */
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            // The timestamp has one-second resolution, so two saves within the same second target
            // the same file and the later one overwrites it.
            var fileName = $"error_{DateTime.Now:yyyyMMdd_HHmmss}.log";
            var path = Path.Combine(AppContext.BaseDirectory, fileName);
            await File.WriteAllTextAsync(path, Report.ToString());
            MessageBox.Show(LocalizationManager.GetString("MessageBox_ErrorReportSaved_Body", path), LocalizationManager.GetString("MessageBox_ErrorReportSaved_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(LocalizationManager.GetString("MessageBox_ErrorReportSaveFailed_Body", ex.Message), LocalizationManager.GetString("MessageBox_ErrorReportSaveFailed_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void Close()
    {
        // Does nothing until the view assigns CloseAction.
        CloseAction?.Invoke();
    }
}
