using CommunityToolkit.Mvvm.ComponentModel;
using GardaBex.Git;

namespace GardaBex.UI.Board;

/// <summary>
/// Flat view-model row for one branch in the new-session dialog's inline dropdown.
/// Exposes the <see cref="BranchKind"/> of the branch, plus enabled/tooltip state.
/// </summary>
public sealed partial class NewSessionBranchRow : ObservableObject
{
    /// <summary>
    /// Name and Kind read through to the wrapped branch, so they never change; only the disabled
    /// state and its tooltip raise change notifications.
    /// </summary>
    public NewSessionBranchRow(BranchInfo branch) => Branch = branch;

    public BranchInfo Branch { get; }

    public string Name => Branch.Name;

    public BranchKind Kind => Branch.Kind;

    [ObservableProperty] private bool _isDisabled;

    [ObservableProperty] private string _disabledTooltip = string.Empty;
}
