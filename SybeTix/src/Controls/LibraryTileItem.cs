/*
 * Observable view item for one library tile: an installed game, the add tile, or an owned-library
 * entry. Operation progress and selection raise change notifications.
 */
using System.ComponentModel;
using SybeTix.Models;
using SybeTix.Services.StoreAccounts;

namespace SybeTix.Controls;

public sealed class LibraryTileItem : INotifyPropertyChanged
{
    public LibraryTileItem(Game? game, bool isAddTile) { Game = game; IsAddTile = isAddTile; }
    
    // Installed game mapped from ObdaVel.s Database
    public Game? Game { get; }
    public bool IsAddTile { get; }
    
    // Owned-library items, which are not necessarily installed
    public OwnedLibraryEntry? Owned { get; }
    public LibraryTileItem(OwnedLibraryEntry owned) { Owned = owned; }
    
    /// <summary>
    /// Identity of the underlying entry, preferring the installed game; it is null for an add tile
    /// built without a game.
    /// </summary>
    public object? Key => (object?)Game ?? Owned;

    // Installed: PackageFamilyId; owned: provider id.
    public string? PackageFamilyId => Owned?.ProviderGameId ?? Game?.PackageFamilyId;
    private string? _operationText;
    public string? OperationText
    {
        get => _operationText;
        set { if (_operationText == value) return; _operationText = value; OnPropertyChanged(); }
    }

    // -1 = indeterminate
    private double _operationPercent = -1;
    public double OperationPercent
    {
        get => _operationPercent;
        // Changes smaller than 0.01 are ignored, so going from 50 to 50.005 raises nothing.
        set { if (Math.Abs(_operationPercent - value) < 0.01) return; _operationPercent = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Plain flag; setting it raises no notification.
    /// </summary>
    public bool IsBusy { get; set; }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected == value) return; _isSelected = value; OnPropertyChanged(); }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) { PropertyChanged?.Invoke(this, new(name)); }
}
