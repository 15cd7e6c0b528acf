/*
 * Saves a worksheet's protection settings when it is wrapped, lets callers lift protection with
 * the stored password, and puts those settings back later, optionally forcing protection on. The
 * constructor copies every flag into a Protection object and records whether the sheet counted as
 * protected at that moment. Unprotect and Protect both check that record, so the usual order is
 * construct, Unprotect, edit, then Protect. With the default password, Unprotect unlocks all cells
 * and a forced Protect relocks columns A through J.
 */
using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElveRel.Code.Excel_Layer
{
    public class WorksheetProtection
    {
        private Protection _protection;
        private Excel.Worksheet _sheet;
        private bool _forceProtection;

        public bool WasPasswordProtected { get; private set; }

        /// <summary>
        /// Used in place of the caller's password when useDefaultPassword is true; Unprotect and
        /// Protect compare against it to decide whether to change cell locking.
        /// </summary>
        const string defaultPwd = "<DEFAULT_SHEET_PASSWORD>";
        public WorksheetProtection(string password, Excel.Worksheet sheet, bool useDefaultPassword = false, bool forceProtection = false)
        {
            _sheet = sheet;
            _forceProtection = forceProtection;
            // _protection must be set before the next line, because IsPasswordProtected reads its
            // flags.
            _protection = new Protection(useDefaultPassword ? defaultPwd : password, sheet);
            WasPasswordProtected = this.IsPasswordProtected;
        }

        /// <summary>
        /// Reports whether the sheet counts as protected from the flags captured at construction,
        /// not by re-reading the sheet. Any exception, such as Unprotect rejecting the empty
        /// password on a sheet that has one, returns true.
        /// </summary>
        public bool IsPasswordProtected
        {
            get
            {
                try
                {
                    // When the version string is "12.0", the captured flags are returned without
                    // probing the sheet.
                    if (_sheet.Application.Version.Equals("12.0"))
                    {
                        return _protection.ProtectContents || _protection.ProtectDrawingObjects || _protection.ProtectScenarios;
                    }
                    else
                    {
                        // This probe removes protection from a sheet protected without a password,
                        // so such a sheet still counts as protected and Protect puts it back.
                        _sheet.Unprotect(string.Empty);
                        return _protection.ProtectContents || _protection.ProtectDrawingObjects || _protection.ProtectScenarios;
                    }
                }
                catch (Exception)
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Removes protection only when the sheet was protected at construction and still counts as
        /// protected now; otherwise it does nothing. Any failure is rethrown as a generic password
        /// error in place of the original exception.
        /// </summary>
        public void Unprotect()
        {
            try
            {
                if (WasPasswordProtected && IsPasswordProtected)
                {
                    _sheet.Unprotect(_protection.Password);
                    if (_protection.Password == defaultPwd)
                    {
                        // Unlocking every cell lets the sheet be edited freely; a forced Protect
                        // relocks columns A to J afterwards.
                        _sheet.Cells.Locked = false;
                    }
                }
            }
            catch (Exception)
            {
                throw new Exception("Wrong worksheet password, check the add-on settings.");
            }
        }

        /// <summary>
        /// Two cell addresses passed to Worksheet.Range as its corners, for example "B2" and "D5".
        /// </summary>
        public struct CellsRange
        {
            public string start;
            public string end;

            public CellsRange(string start, string end)
            {
                this.start = start;
                this.end = end;
            }
        }

        /// <summary>
        /// Reapplies protection only if the sheet was protected at construction or forcing was
        /// requested; with neither, the sheet stays unprotected. Forcing turns on drawing-object,
        /// contents, scenario and column-formatting protection whatever was captured, and the other
        /// options are restored as they were.
        /// </summary>
        public void Protect(List<CellsRange> ranges = null)
        {
            if (WasPasswordProtected || _forceProtection)
            {
                // Lock flags take effect only once the sheet is protected, so cells are locked
                // here, before the Protect call below.
                if (_protection.Password == defaultPwd && _forceProtection)
                {
                    var protectRange = _sheet.Range[_sheet.Columns["A"], _sheet.Columns["J"]];
                    protectRange.Locked = true;
                }
                // A null list locks no extra ranges.
                if (ranges != null)
                {
                    foreach (var range in ranges)
                    {
                        Excel.Range rng = _sheet.Range[range.start, range.end];
                        rng.Locked = true;
                    }
                }

                _sheet.Protect(
                    _protection.Password,
                    _forceProtection || _protection.ProtectDrawingObjects,
                    _forceProtection || _protection.ProtectContents,
                    _forceProtection || _protection.ProtectScenarios,
                    _protection.ProtectionMode,
                    _protection.AllowFormattingCells,
                    _forceProtection || _protection.AllowFormattingColumns,
                    _protection.AllowFormattingRows,
                    _protection.AllowInsertingColumns,
                    _protection.AllowInsertingRows,
                    _protection.AllowInsertingHyperlinks,
                    _protection.AllowDeletingColumns,
                    _protection.AllowDeletingRows,
                    _protection.AllowSorting,
                    _protection.AllowFiltering,
                    _protection.AllowUsingPivotTables
                );
            }
        }
    }

    /// <summary>
    /// Holds a password plus the worksheet protection flags; the second constructor copies the
    /// flags from a sheet so they can be passed back to Worksheet.Protect.
    /// </summary>
    internal class Protection
    {
        // Only password is required and the rest are optional
        public string Password { get; }
        public bool ProtectDrawingObjects { get; set; }
        public bool ProtectContents { get; set; }
        public bool ProtectScenarios { get; set; }
        public bool ProtectionMode { get; set; }
        public bool AllowFormattingCells { get; set; }
        public bool AllowFormattingColumns { get; set; }
        public bool AllowFormattingRows { get; set; }
        public bool AllowInsertingColumns { get; set; }
        public bool AllowInsertingRows { get; set; }
        public bool AllowInsertingHyperlinks { get; set; }
        public bool AllowDeletingColumns { get; set; }
        public bool AllowDeletingRows { get; set; }
        public bool AllowSorting { get; set; }
        public bool AllowFiltering { get; set; }
        public bool AllowUsingPivotTables { get; set; }

        public Protection(string password)
        {
            Password = password;
        }

        /// <summary>
        /// Reads the flags from the sheet as it is at this moment; later changes to the sheet are
        /// not reflected here.
        /// </summary>
        public Protection(string password, Excel.Worksheet sheet) : this(password)
        {
            ProtectDrawingObjects = sheet.ProtectDrawingObjects;
            ProtectContents = sheet.ProtectContents;
            ProtectScenarios = sheet.ProtectScenarios;
            ProtectionMode = sheet.ProtectionMode;
            AllowFormattingCells = sheet.Protection.AllowFormattingCells;
            AllowFormattingColumns = sheet.Protection.AllowFormattingColumns;
            AllowFormattingRows = sheet.Protection.AllowFormattingRows;
            AllowInsertingColumns = sheet.Protection.AllowInsertingColumns;
            AllowInsertingRows = sheet.Protection.AllowInsertingRows;
            AllowInsertingHyperlinks = sheet.Protection.AllowInsertingHyperlinks;
            AllowDeletingColumns = sheet.Protection.AllowDeletingColumns;
            AllowDeletingRows = sheet.Protection.AllowDeletingRows;
            AllowSorting = sheet.Protection.AllowSorting;
            AllowFiltering = sheet.Protection.AllowFiltering;
            AllowUsingPivotTables = sheet.Protection.AllowUsingPivotTables;
        }
    }
}
