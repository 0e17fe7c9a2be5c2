/*
 * Hosts the overlay view, with the given OverlayViewModel as its binding data context.
 */
using System.Windows;
using Network = GaldaRen.WPF.Network;
using GaldaRen.WPF.ViewModels;

namespace GaldaRen.WPF.Views;

public partial class OverlayWindow : Window
{
    public OverlayWindow(OverlayViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
