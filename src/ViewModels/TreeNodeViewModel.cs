using GaldaRen.WPF.Models;

namespace GaldaRen.WPF.ViewModels;

/// <summary>Base node for the TreeView. Child nodes appear nested.</summary>
public abstract class TreeNodeViewModel : ViewModelBase
{
    /// <summary>Child items rendered by HierarchicalDataTemplate.</summary>
    public System.Collections.ObjectModel.ObservableCollection<TreeNodeViewModel> Children { get; } = new();

    /// <summary>
    /// Text shown for the node in the tree; subclasses decide its format.
    /// </summary>
    public abstract string DisplayName { get; }
}
