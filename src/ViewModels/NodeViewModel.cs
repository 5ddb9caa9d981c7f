/*
 * Models a checkable catalog tree and the rows around it. Each folder builds its whole subtree
 * once, keeping a fixed full child list and a separate observable list that a search prunes. A
 * tick from the UI pushes its state down to every descendant, then ancestors recompute up the
 * chain, then the shared callback runs once for the clicked node. Internal updates raise change
 * notification only, so they never re-trigger that callback.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Obrazo.Downloads.Core;

namespace Obrazo.Downloader.Gui.ViewModels;

// A catalog folder in the "Select files" tree.
public sealed partial class NodeViewModel : ObservableObject
{
    private bool? _isChecked = false;

    public NodeViewModel(CatalogNode node, NodeViewModel parent, Action<NodeViewModel> changed)
    {
        Node = node;
        Parent = parent;
        _changed = changed;

        // All is built once, recursively, and never changes; Children starts as the same nodes and
        // is the list that filtering prunes.
        All = node.Children.Select(c => new NodeViewModel(c, this, changed)).ToList();
        Children = new ObservableCollection<NodeViewModel>(All);
    }

    // Run after every selection change.
    private readonly Action<NodeViewModel> _changed;

    public CatalogNode Node { get; }
    public NodeViewModel Parent { get; }
    public string Name => Node.Name;
    public bool IsRecording => Node.IsRecording;
    public IReadOnlyList<NodeViewModel> All { get; }
    public ObservableCollection<NodeViewModel> Children { get; }

    [ObservableProperty] public partial bool IsExpanded { get; set; }
    [ObservableProperty] public partial string Detail { get; set; } = "";
    [ObservableProperty] public partial string Here { get; set; } = "";

    public bool IsHere { get; set; }

    public bool? IsChecked
    {
        get => _isChecked;
        set
        {
            // The request folds to two states: true gives true, false on a mixed node gives true
            // (clicking "-" checks everything), and null or any other false gives false, so a user
            // can never store a mixed state.
            var target = value == true || (value == false && _isChecked == null);
            // Only this node and its direct children are compared; deeper mismatches still fall
            // through to SetDown.
            if (_isChecked == target && All.All(c => c.IsChecked == target))
            {
                return;
            }

            // Children first, then ancestors, so each parent recomputes from finished children;
            // the callback comes last and runs once.
            SetDown(target);
            Parent?.RecomputeUp();
            _changed(this);
        }
    }

    public void SetDown(bool value)
    {
        foreach (var child in All)
        {
            child.SetDown(value);
        }

        // Set skips the IsChecked setter, so descendants neither recurse upward nor fire the
        // callback.
        Set(value);
    }

    public void RecomputeUp()
    {
        // Walks ancestor by ancestor to the root, each recomputing from its now-updated children.
        Set(FromChildren());
        Parent?.RecomputeUp();
    }

    // From the leaves up: every folder takes the mixedness of its children, so
    // a job loaded with only some of a folder's files checks the folder "-", not
    // yes. Only the leaves are stored; a folder's state comes from below.
    public void RecomputeDown()
    {
        if (All.Count == 0)
        {
            return;
        }

        foreach (var child in All)
        {
            child.RecomputeDown();
        }

        Set(FromChildren());
    }

    private bool? FromChildren()
    {
        if (All.Count == 0)
        {
            return _isChecked;
        }

        var count = All.Count(c => c.IsChecked == true);
        if (count == All.Count)
        {
            return true;
        }

        // Children true and false give null; all false give false; any null child also gives null,
        // because count is then below All.Count and not every child is false.
        return count == 0 && All.All(c => c.IsChecked == false) ? false : null;
    }

    /// <summary>
    /// Raises IsChecked only when the value really changes.
    /// </summary>
    private void Set(bool? value)
    {
        if (_isChecked == value)
        {
            return;
        }

        _isChecked = value;
        OnPropertyChanged(nameof(IsChecked));
    }

    /// <summary>
    /// Pre-order, self first, over All, so nodes hidden by a search are still yielded.
    /// </summary>
    public IEnumerable<NodeViewModel> Descendants()
    {
        yield return this;
        foreach (var child in All)
        {
            foreach (var d in child.Descendants())
            {
                yield return d;
            }
        }
    }

    // What shows while a search is on. A folder stays if it, or something under
    // it, matches - and that is all there is to prune: each level keeps its
    // children in catalog order and the walk goes every way, so the shown part
    // keeps the tree's own order on its own.
    public bool Filter(IReadOnlyList<string> words)
    {
        // With no words, All over an empty list is true, so every node counts as a match.
        var own = words.All(w => Node.Key.Contains(w, StringComparison.OrdinalIgnoreCase));
        var shown = All.Where(c => c.Filter(words)).ToList();

        // The list is rebuilt only when it differs, so unchanged levels raise no collection
        // events.
        if (!shown.SequenceEqual(Children))
        {
            Children.Clear();
            foreach (var child in shown)
            {
                Children.Add(child);
            }
        }

        if (words.Count > 0)
        {
            // A folder matching on its own stays collapsed; one kept only for matches below opens.
            // With no words, expansion is left as the user set it.
            IsExpanded = !own && shown.Count > 0;
        }

        return own || shown.Count > 0;
    }
}

// One catalog version, in the version chooser: its entry and whether the download
// is to take it.
public sealed partial class VersionOption(ManifestVersion version, Action changed) : ObservableObject
{
    public string Id => version.Id;
    public string Name => version.Name;
    public string Description => version.Description;

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    // What the version costs to download; empty until it is known.
    [ObservableProperty]
    public partial string Size { get; set; } = "";

    /// <summary>
    /// The callback runs on every change of IsSelected, whether from the UI or from code.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => changed();
}

// One row of the latest job, as the UI draws it.
public sealed record ActiveFileView(string Name, double Percent, string Status);
