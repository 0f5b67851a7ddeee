/*
 * Works out, for a grid of equal-size gallery tiles, how many tiles fit in a row, how many rows
 * the current tile count needs, which row is the last one on screen and which tile sits nearest
 * the viewport's centre. The number of tiles per row comes from the main page width in steps of
 * 100 units. Each row is 106 units tall: 100 for the tile plus a 3-unit top and a 3-unit bottom
 * margin. Update takes the scroll offset and view height and refreshes LastVisibleRow and
 * CenteredTileIndex. UpdateScreenSizeDependentProperties recomputes the width-dependent values
 * after a size change and is the only member that raises PropertyChanged.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace PrisaRo.Modules.CombinedGallery
{
    public class ScrollHandler : INotifyPropertyChanged
    {

        public int TileHeight { get; private set; }

        public Thickness TileMargin { get; private set; }

        private double HeightPerRow { get; set; }

        //All views have same width
        public int NumberTilesPerRow { get; private set; }

        //Variable since screen orientation can change
        public double NumberRowsPerScreenHeight { get; private set; }

        /// <summary>
        /// Reads MainPage.Width, so the main page must already have a width of at least 100.
        /// Otherwise NumberTilesPerRow is zero and the division in GetNumberOfRows throws
        /// DivideByZeroException. NumberRowsPerScreenHeight stays 0 until
        /// UpdateScreenSizeDependentProperties runs.
        /// </summary>
        public ScrollHandler(int numberOfTiles)
        {
            TileHeight = 100;
            TileMargin = new Thickness(3);
            HeightPerRow = TileHeight + TileMargin.Top + TileMargin.Bottom;
            NumberTilesPerRow = GetNumberTilesPerRows();
            UpdateHeight(numberOfTiles);
        }

        public int LastVisibleRow { get; private set; }

        public int CenteredTileIndex { get; private set; }

        private int NumberOfTiles { get; set; }

        public int NumberOfRows { get; private set; }

        /// <summary>
        /// The row count is recomputed only when the tile count changes. The two visible-range
        /// values are recomputed on every call and raise no notification.
        /// </summary>
        public void Update(int numberOfTiles, double verticalOffset, double collectionViewHeight)
        {
            if (numberOfTiles != NumberOfTiles)
            {
                UpdateHeight(numberOfTiles);
            }
            LastVisibleRow = GetLastVisibleRow(verticalOffset, collectionViewHeight);
            CenteredTileIndex = GetCenteredTileIndex(verticalOffset, collectionViewHeight);
        }

        private void UpdateHeight(int numberOfTiles)
        {
            NumberOfTiles = numberOfTiles;
            NumberOfRows = GetNumberOfRows();
        }

        private int GetNumberOfRows()
        {
            // This is ceiling division: 10 tiles at 4 per row give 2 full rows plus 1 partial row,
            // so 3 rows.
            int fullRows = NumberOfTiles / NumberTilesPerRow;
            if (NumberOfTiles % NumberTilesPerRow != 0)
            {
                fullRows++;
            }
            return fullRows;
        }

        /// <summary>
        /// Rows are counted from 1. With offset 200 and view height 500, 700 / 106 ≈ 6.6 becomes
        /// row 7, which is then capped at NumberOfRows.
        /// </summary>
        private int GetLastVisibleRow(double verticalOffset, double collectionViewHeight)
        {
            double totalScreenHeight = verticalOffset + collectionViewHeight;
            double lastScreenRow = totalScreenHeight / HeightPerRow;
            int lastVisibleRow = Math.Min(RoundDownAfterAddingOne(lastScreenRow), NumberOfRows);
            return lastVisibleRow;
        }

        /// <summary>
        /// With offset 0 and height 530, the centre point 265 falls in row 3, since 265 / 106 ≈
        /// 2.5. At 4 tiles per row, the integer division 4 / 2 = 2 becomes 3, giving index 2 * 4 +
        /// 2 = 10. The result is then clamped to 0..NumberOfTiles - 1, so it is -1 when there are
        /// no tiles.
        /// </summary>
        private int GetCenteredTileIndex(double verticalOffset, double collectionViewHeight)
        {
            double screenCenterPoint = verticalOffset + collectionViewHeight / 2;
            int centeredRow = RoundDownAfterAddingOne(screenCenterPoint / HeightPerRow);
            int centeredRowHalfWidth = RoundDownAfterAddingOne(NumberTilesPerRow / 2);
            int centeredTileIndex = (centeredRow - 1) * NumberTilesPerRow + (centeredRowHalfWidth - 1);
            centeredTileIndex = Math.Max(0, centeredTileIndex);
            centeredTileIndex = Math.Min(NumberOfTiles - 1, centeredTileIndex);
            return centeredTileIndex;
        }

        /// <summary>
        /// The int cast truncates toward zero, so for non-negative input this is the floor plus
        /// one.
        /// </summary>
        private int RoundDownAfterAddingOne(double d)
        {
            return (int)(d + 1);
        }

        /// <summary>
        /// Only NumberTilesPerRow is announced; NumberOfRows and NumberRowsPerScreenHeight change
        /// silently. LastVisibleRow and CenteredTileIndex are not recomputed here.
        /// </summary>
        public void UpdateScreenSizeDependentProperties(double viewHeight)
        {
            NumberTilesPerRow = GetNumberTilesPerRows();
            NumberOfRows = GetNumberOfRows();
            NumberRowsPerScreenHeight = GetNumberRowsPerViewHeight(viewHeight);

            NotifyPropertyChanged(nameof(NumberTilesPerRow));
        }

        private double GetNumberRowsPerViewHeight(double viewHeight)
        {
            return viewHeight / (TileHeight + TileMargin.Top + TileMargin.Bottom);
        }

        private int GetNumberTilesPerRows()
        {
            return (int)(Xamarin.Forms.Application.Current.MainPage.Width / 100);
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        public virtual void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

    }
}
