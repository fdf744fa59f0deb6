using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace XCleaner.App.ViewModels;

/// <summary>
/// 바인딩되는 ViewModel의 공통 바탕입니다. 속성 값이 바뀌면 <see cref="PropertyChanged"/>를 알립니다.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>값이 달라졌을 때만 필드를 바꾸고 알립니다. 바뀌었으면 true입니다.</summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values return false without raising PropertyChanged, so callers can use the result
        // to update dependent state only on a real change.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
