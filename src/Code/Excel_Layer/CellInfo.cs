/*
 * Holds a worksheet index with a row and column that locate one cell.
 */
namespace ElveRel.Code.Excel_Layer
{
    public class CellInfo
    {
        public int WorksheetIndex { get; set; }

        public int Row { get; set; }

        public int Column { get; set; }
    }
}
