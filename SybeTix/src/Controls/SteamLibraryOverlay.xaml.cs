/*
 * Lets the player pick the Steam library a game will be installed into. The constructor builds one
 * SteamLibraryRow per library, with a localized label, a free-space line and an icon chosen by
 * disk kind, then preselects the default from SteamLibraryRules. Up and Down move the selection
 * and refresh the footer actions. A or a click on a row chooses it, and B cancels. Both paths end
 * in Finish, which runs once, hides the overlay only if it is on top, and passes the chosen
 * target, or null, to the done callback.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObdaVel.Navigation;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Navigation;
using SybeTix.Services;
using SybeTix.Services.StoreAccounts.Steam;

namespace SybeTix.Controls
{
    //Un registro por biblioteca, con su icono y su etiqueta.
    public sealed class SteamLibraryRow : INavigableItem, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The object initializer must set this. The overlay matches it against the default choice
        /// and hands it to the done callback.
        /// </summary>
        public required SteamLibraryTarget Target { get; init; }

        //"Interno (C:)", "Tarjeta SD", "USB": lo que el jugador elige.
        public string Label { get; init; } = string.Empty;

        //Debajo de la etiqueta el jugador ve cuanto espacio libre queda.
        public string Detail { get; init; } = string.Empty;

        public Geometry Icon { get; init; }

        private bool _isSelected;

        /// <summary>
        /// The setter skips equal values, so PropertyChanged fires only on a real change and the
        /// row template restyles only then.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;

                _isSelected = value;
                Notify(nameof(IsSelected));
            }
        }

        public void SetSelected(bool selected) => IsSelected = selected;

        public void FocusItem()
        {
            //Son elementos de un ItemsControl y la representacion la pinta la plantilla, no un control propio.
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The name defaults to the caller's member name; IsSelected passes it explicitly.
        /// </summary>
        private void Notify([System.Runtime.CompilerServices.CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }


    //La lista de bibliotecas donde puede caer el juego. Un overlay normal, con la navegacion de siempre.
    public partial class SteamLibraryOverlay : UserControl, INavigationZone
    {
        /// <summary>
        /// Rows are all added before the list becomes ItemsSource, and none are added afterwards.
        /// </summary>
        private readonly System.Collections.Generic.List<SteamLibraryRow> _rows = new();

        /// <summary>
        /// Receives the chosen library, or null when the player cancels.
        /// </summary>
        private readonly Action<SteamLibraryTarget> _done;

        private int _currentIndex;

        /// <summary>
        /// Stops a click and a button press on the same frame from both reporting a choice.
        /// </summary>
        private bool _finished;

        public SteamLibraryOverlay(string gameTitle, SteamLibraryChoice choice, Action<SteamLibraryTarget> done)
        {
            InitializeComponent();
            _done = done;

            var culture = System.Globalization.CultureInfo.CurrentUICulture;
            // If the localized template is missing, the English fallback is used, with {0} as the
            // game title.
            titleText.Text = string.Format(culture,
                LocalizationManager.GetString("install_target_title") ?? "Install {0} on", gameTitle);

            foreach (var library in choice.Libraries)
            {
                _rows.Add(new SteamLibraryRow
                {
                    Target = library,
                    Label = LabelOf(library),
                    Detail = string.Format(culture,
                        LocalizationManager.GetString("disk_space_free") ?? "{0} free",
                        DiskSpaceRules.FormatSize(library.FreeBytes, culture)),
                    Icon = TryFindResource(library.Kind switch
                    {
                        Services.DiskKind.Card => "ZD.Vec.icon-sd-card",
                        Services.DiskKind.Usb => "ZD.Vec.icon-usb",
                        _ => "ZD.Vec.icon-hard-drive",
                    }) as Geometry
                });
            }

            rowsList.ItemsSource = _rows;

            //El recordado primero: el jugador no esta configurando nada, esta instalando un juego.
            var first = SteamLibraryRules.DefaultChoice(choice.Libraries, choice.LastPath);
            // FindIndex gives -1 when the default is not among the rows, and Math.Max turns that
            // into 0. A default at position 2 selects row 2, and no match selects row 0.
            var indexOfFirst = _rows.FindIndex(r => r.Target == first);
            _currentIndex = Math.Max(0, indexOfFirst);
            // With no libraries there is no row to mark, and indexing would throw.
            if (_rows.Count > 0)
                _rows[_currentIndex].IsSelected = true;
        }

        /// <summary>
        /// Only the system drive shows its mount point inside the label. Cards and USB drives get a
        /// generic name, and any other kind shows the raw mount.
        /// </summary>
        private static string LabelOf(SteamLibraryTarget library)
        {
            var culture = System.Globalization.CultureInfo.CurrentUICulture;

            return library.Kind switch
            {
                Services.DiskKind.System => string.Format(culture,
                    LocalizationManager.GetString("install_target_internal") ?? "Internal drive ({0})", library.Mount),
                Services.DiskKind.Card => LocalizationManager.GetString("disk_space_sd_card") ?? "SD card",
                Services.DiskKind.Usb => LocalizationManager.GetString("disk_space_usb") ?? "USB",
                _ => library.Mount
            };
        }


        // ---- INavigationZone ----

        public IVistaNavegable Navegador { get; set; }
        public NavigationLayer OverlayNavLayer { get; set; }
        public System.Collections.Generic.Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();

        public void FocusFirst() => UpdateSelection(_currentIndex);

        /// <summary>
        /// With three rows at index 0, Up gives -1 and is rejected without touching the selection,
        /// while Down gives 1 and moves.
        /// </summary>
        public bool MoveFocus(Direction direction)
        {
            int newIndex = direction switch
            {
                Direction.Up   => _currentIndex - 1,
                Direction.Down => _currentIndex + 1,
                _              => _currentIndex,
            };

            if (newIndex == _currentIndex || newIndex < 0 || newIndex >= _rows.Count) return false;

            UpdateSelection(newIndex);
            return true;
        }

        public void ClearSelection()
        {
            foreach (var r in _rows) r.IsSelected = false;
        }

        /// <summary>
        /// Clamp keeps the index inside the list, so -1 becomes 0. RefreshActions makes the footer
        /// rebuild its actions for the new row.
        /// </summary>
        private void UpdateSelection(int index)
        {
            if (_rows.Count == 0) return;

            _rows[_currentIndex].IsSelected = false;
            _currentIndex = Math.Clamp(index, 0, _rows.Count - 1);
            _rows[_currentIndex].IsSelected = true;

            NavigationManager.Instance.RefreshActions();
        }

        /// <summary>
        /// A is offered only when rows exist, because its callback indexes _rows.
        /// </summary>
        public System.Collections.Generic.List<ContextualAction> GetAvailableActions()
        {
            var actions = new System.Collections.Generic.List<ContextualAction>
            {
                new()
                {
                    InputButton = UIAction.B,
                    Label = LocalizationManager.GetString("back") ?? "Back",
                    Callback = Cancel
                }
            };

            if (_rows.Count > 0)
                actions.Add(new ContextualAction
                {
                    InputButton = UIAction.A,
                    Label = LocalizationManager.GetString("owned_install") ?? "Install",
                    Callback = () => Choose(_rows[_currentIndex])
                });

            return actions;
        }

        public void HandleAction(UIAction inputButton)
        {
            var action = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton);
            action?.Callback?.Invoke();
        }

        private void Row_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries its row, so a click selects that row first and then chooses
            // it.
            if (sender is Button { Tag: SteamLibraryRow row })
            {
                UpdateSelection(_rows.IndexOf(row));
                Choose(row);
            }
        }

        private void Choose(SteamLibraryRow row) => Finish(row.Target);

        private void Cancel() => Finish(null);


        /// <summary>
        /// Cierra el overlay y avisa con el sitio elegido. Null si se cancelo.
        /// Solo una vez.
        /// </summary>
        private void Finish(SteamLibraryTarget target)
        {
            // The flag is set before hiding and calling back, so a reentrant call from either step
            // returns here.
            if (_finished) return;
            _finished = true;

            //Solo se cierra si este overlay es el que esta encima; el aviso se da igual.
            if (NavigationManager.Instance.PeekOverlay() == this)
                MainWindow.Instance.HideOverlay();

            // The callback runs whether or not the overlay was hidden.
            _done(target);
        }
    }
}
