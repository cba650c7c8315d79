/*
 * Highlights a path of tiles in a 3×3 grid on hover, stepping forward through POINTS on enter and
 * back on leave, with one tile lit at a time. Mouse events are forwarded to an AnimationIcons
 * built from the two handlers, and both handlers share animation_index so a reversal continues
 * from the current tile.
 */
namespace GUI_TLx493D.Views.Scenarios.Icons {
	using System;
	using System.Linq;
	using System.Windows;
	using System.Threading;
	using System.Windows.Media;
	using System.Windows.Controls;

    using RALVEREL.Views;

	public partial class ViewIconDirection : UserControl {

        private AnimationIcons animation;
        private const int DELAY_MS = 80;
        private int animation_index = 0;

        /// <summary>
        /// Tile numbers visited in order; the constructor lights the first one.
        /// </summary>
        private readonly int[] POINTS = new int[] { 1, 4, 5, 6, 9 };
        private readonly TextBlock[] tiles;
        private readonly SolidColorBrush COLOR_TILE_UNHIGH = System.Windows.Media.Brushes.Orange;
        private readonly SolidColorBrush COLOR_TILE_HIGH = new SolidColorBrush(Color.FromRgb(247, 61, 37));

        public ViewIconDirection() {
            InitializeComponent();
            // Slot 0 is null so tile numbers index the array directly, tiles[5] being tile_5.
            this.tiles = new TextBlock[] { null, tile_1, tile_2, tile_3, tile_4, tile_5, tile_6, tile_7, tile_8, tile_9 };
            animation = new AnimationIcons(handle_animation_enter, handle_animation_leave);
            select_tile(POINTS[0]);
        }

        private void ViewIconDirectionXAML_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) {
            animation.onEnter();
        }

        private void ViewIconDirectionXAML_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) {
            animation.onLeave();
        }

        private void handle_animation_enter() {
            // A finished leave leaves the index at -1, so this clamp restarts the path at its
            // first tile.
            animation_index = Math.Max(0, animation_index);
            while (animation_index < POINTS.Length) {
                this.Dispatcher.Invoke(new Action(() => { select_tile(POINTS[animation_index]); }));
                Thread.Sleep(DELAY_MS);
                animation_index++;
            }
        }

        private void handle_animation_leave() {
            // A finished enter leaves the index at POINTS.Length; after a full enter (index 5)
            // this restarts at 4, relighting tile 9 before 6, 5, 4 and 1.
            animation_index = Math.Min(POINTS.Length - 1, animation_index);
            while (animation_index >= 0) {
                this.Dispatcher.Invoke(new Action(() => { select_tile(POINTS[animation_index]); }));
                Thread.Sleep(DELAY_MS);
                animation_index--;
            }
        }

        private void select_tile(int index) {
            // Numbers outside 1 to 9 are ignored, leaving the current highlight unchanged.
            if (index < 1 || index > 9) return;
            for (int i = 1; i <= 9; i++) {
                tiles[i].Background = (i == index) ? COLOR_TILE_HIGH : COLOR_TILE_UNHIGH;
            }
        }
	}
}
