// Stand-in for Excel, over ClosedXML: the Xl* enums the add-in uses (values as in Excel),
// the SheetActivate delegate and the error helper shared by the object model.
using System.Reflection;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    #region enums

    public enum XlCalculation
    {
        xlCalculationAutomatic = -4105,
        xlCalculationManual = -4135,
        xlCalculationSemiautomatic = 2
    }

    public enum XlPasteType
    {
        xlPasteAll = -4104,
        xlPasteValues = -4163,
        xlPasteFormats = -4122
    }

    public enum XlPasteSpecialOperation
    {
        xlPasteSpecialOperationNone = -4142
    }

    public enum XlCellType
    {
        xlCellTypeFormulas = -4123,
        xlCellTypeConstants = 2
    }

    public enum XlLinkType
    {
        xlLinkTypeExcelLinks = 1
    }

    public enum XlReferenceStyle
    {
        xlA1 = 1,
        xlR1C1 = -4150
    }

    #endregion

    public delegate void AppEvents_SheetActivateEventHandler(object Sh);

    #region helpers

    internal static class XlUtil
    {
        public const int MaxRow = 1048576;
        public const int MaxColumn = 16384;

        /// <summary>Excel's interop passes Type.Missing for left-out arguments; C# callers may pass null.</summary>
        public static bool IsMissing(object value)
        {
            return value == null || value is Missing;
        }

        /// <summary>Excel reports object-model failures as COMException 0x800A03EC; callers catch Exception.</summary>
        public static COMException Fail(string message, int hresult = unchecked((int)0x800A03EC))
        {
            return new COMException(message, hresult);
        }
    }

    #endregion
}
