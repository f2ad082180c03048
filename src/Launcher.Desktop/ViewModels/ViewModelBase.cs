using CommunityToolkit.Mvvm.ComponentModel;

namespace Launcher.Desktop.ViewModels;

/// <summary>
/// Base of the pages the main window shows through its data templates.
/// </summary>
public abstract class ViewModelBase : ObservableObject;
