/*
 * The main window's view model: which page is shown (CurrentViewName, changed through
 * NavigateCommand), which hub pages have a sidebar entry (the Is…Active flags) and the font size.
 * MainWindow shows the page named by CurrentViewName.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using NetWorks.Helpers;

namespace NetWorks.ViewModels;

public class MainViewModel : INotifyPropertyChanged
{
    public static MainViewModel Instance { get; private set; }

    public event PropertyChangedEventHandler PropertyChanged;

    public MainViewModel()
    {
        Instance = this;
        // Raised even for the page already shown, so that going to Tools again returns to its tool grid.
        NavigateCommand = new RelayCommand(p =>
        {
            _currentViewName = p as string ?? "IP";
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentViewName)));
        });
    }

    public ICommand NavigateCommand { get; }

    private string _currentViewName = "IP";
    public string CurrentViewName { get => _currentViewName; set => Set(ref _currentViewName, value); }

    public double AppFontSize => SettingsManager.Current.AppFontSize;

    private bool _isEcsHubActive, _isUnityHubActive, _isPowerStoreHubActive, _isPowerMaxHubActive, _isHpeXpHubActive,
        _isHpeSynergyHubActive, _isSanitizationHubActive, _isHpcAiHubActive, _isCustomHubActive, _isHubDesignerActive;

    public bool IsEcsHubActive { get => _isEcsHubActive; set => Set(ref _isEcsHubActive, value); }
    public bool IsUnityHubActive { get => _isUnityHubActive; set => Set(ref _isUnityHubActive, value); }
    public bool IsPowerStoreHubActive { get => _isPowerStoreHubActive; set => Set(ref _isPowerStoreHubActive, value); }
    public bool IsPowerMaxHubActive { get => _isPowerMaxHubActive; set => Set(ref _isPowerMaxHubActive, value); }
    public bool IsHpeXpHubActive { get => _isHpeXpHubActive; set => Set(ref _isHpeXpHubActive, value); }
    public bool IsHpeSynergyHubActive { get => _isHpeSynergyHubActive; set => Set(ref _isHpeSynergyHubActive, value); }
    public bool IsSanitizationHubActive { get => _isSanitizationHubActive; set => Set(ref _isSanitizationHubActive, value); }
    public bool IsHpcAiHubActive { get => _isHpcAiHubActive; set => Set(ref _isHpcAiHubActive, value); }
    public bool IsCustomHubActive { get => _isCustomHubActive; set => Set(ref _isCustomHubActive, value); }
    public bool IsHubDesignerActive { get => _isHubDesignerActive; set => Set(ref _isHubDesignerActive, value); }

    private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
