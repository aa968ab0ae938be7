/*
 * Common base that makes every view model an observable object.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalsaVio.ViewModels;

public abstract class ViewModelBase : ObservableObject { }
