/*
 * Drives a running Excel instance: it finds, opens, saves and closes workbooks, builds a prepared
 * working copy of the active workbook, pours a downloaded workbook's contents into a target
 * workbook, hides empty data rows or columns and reads unit keys from the selection. Layout and
 * behavior come from a sheet named SETTINGS, read through GetSettings and GetSetting, whose
 * setting rows sit four lower when row 1 holds an address line. The long operations turn off
 * alerts, events, screen updating and automatic calculation, poll the _abort flag set by
 * AbortOperation, report through ReportProgressDelegate and restore Excel state in finally blocks.
 * Failures are logged and turned into null, false or an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ElveRel.Code.Common_Layer;
using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElveRel.Code.Excel_Layer
{
    /// <summary>
    /// Holds one Excel.Application and one LocalizationManager for its lifetime. The operations act
    /// on that instance, mostly through its active workbook or active window, so results depend on
    /// which workbook the user has in front at call time.
    /// </summary>
    public class ExcelHelper
    {
        #region members

            /// <summary>
            /// Cancellation flag. AbortOperation sets it, while GenerateIntermediateWorkbook,
            /// CopyValuesToWorkbook and GetCellsWithFormula clear it on entry, so only a call made
            /// during a run stops that run. It is volatile so the loops polling it see a write made
            /// from another thread.
            /// </summary>
            protected volatile bool _abort;
            /// <summary>
            /// Methods that wrap Excel calls call SwitchThreadLanguage on it first and
            /// RestoreThreadLanguage in a finally block, so the pair stays balanced even when the
            /// Excel call throws.
            /// </summary>
            protected LocalizationManager _localizationManager;
            /// <summary>
            /// The Excel instance every operation here uses; set once in the constructor and
            /// exposed read-only through ExcelApp.
            /// </summary>
            protected Excel.Application _objExcelApp;
            /// <summary>
            /// Progress callback. current is the work done so far and total the work expected, both
            /// in the calling method's units: weighted steps in GenerateIntermediateWorkbook,
            /// worksheets in the two copy methods.
            /// </summary>
            public delegate void ReportProgressDelegate(int current, int total);

        #endregion

        #region constructor

            /// <summary>
            /// Stores both references as given, with no null check, so a null here only surfaces
            /// when a method first uses it.
            /// </summary>
            public ExcelHelper(Excel.Application objExcelApp, LocalizationManager localizationManager)
            {
                _objExcelApp = objExcelApp;
                _localizationManager = localizationManager;
            }

        #endregion

        #region properties

            public Excel.Application ExcelApp
            {
                get { return _objExcelApp; }
            }

        #endregion

        #region methods

            /// <summary>
            /// Returns the active sheet's name only when that sheet is a Worksheet. A chart sheet
            /// or no open workbook gives an empty string, and so does a COM error, which is also
            /// logged.
            /// </summary>
            public string GetSheetName()
            {
                var sheetName = string.Empty;

                _localizationManager.SwitchThreadLanguage();
                try
                {
                    if (_objExcelApp.ActiveSheet is Excel.Worksheet sheet)
                    {
                        sheetName = sheet.Name;
                    }
                }
                catch (Exception ex)
                {
                    Logger.CurrentLogger.WriteError(ex);
                }
                finally
                {
                    _localizationManager.RestoreThreadLanguage();
                }

                return sheetName;
            }

            /// <summary>
            /// Returns Excel's active workbook, which is null when none is open, or null after
            /// logging a COM error. Returning from inside try still runs the finally, so the thread
            /// language is restored either way.
            /// </summary>
            public Excel.Workbook GetActiveWorkbook()
            {
                _localizationManager.SwitchThreadLanguage();
                try
                {
                    return _objExcelApp.ActiveWorkbook;
                }
                catch (Exception ex)
                {
                    Logger.CurrentLogger.WriteError(ex);
                }
                finally
                {
                    _localizationManager.RestoreThreadLanguage();
                }

                return null;
            }

            /// <summary>
            /// The path comes from GetWorkbookPath. The result is an empty string when no workbook
            /// is active or an error is logged, but null when the active workbook was never saved
            /// or its file is gone from disk, so callers must test with string.IsNullOrEmpty.
            /// </summary>
            public string GetActiveWorkbookPath()
            {
                var filePath = string.Empty;

                _localizationManager.SwitchThreadLanguage();
                try
                {
                    var activeBook = _objExcelApp.ActiveWorkbook;
                    if (activeBook != null)
                    {
                        filePath = GetWorkbookPath(activeBook);
                    }
                }
                catch (Exception ex)
                {
                    Logger.CurrentLogger.WriteError(ex);
                }
                finally
                {
                    _localizationManager.RestoreThreadLanguage();
                }

                return filePath;
            }

            /// <summary>
            /// Gives the extension with its dot, for example Plan.xlsm gives .xlsm. It is empty
            /// when the active workbook has no file on disk, because the null or empty path is
            /// never passed to Path.GetExtension.
            /// </summary>
            public string GetActiveWorkbookExtension()
            {
                string extension = string.Empty;

                string filePath = GetActiveWorkbookPath();
                if (!string.IsNullOrEmpty(filePath))
                {
                    extension = Path.GetExtension(filePath);
                }

                return extension;
            }

            /// <summary>
            /// True only when a workbook was active and Save returned without throwing. No active
            /// workbook gives false, and so does an exception, which is logged as a warning only.
            /// </summary>
            public bool SaveActiveWorkbook()
            {
                _localizationManager.SwitchThreadLanguage();
                try
                {
                    var activeBook = _objExcelApp.ActiveWorkbook;
                    if (activeBook != null)
                    {
                        activeBook.Save();
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    //in some cases a warning was sent even though the workbook was saved - so only log a warning here
                    Logger.CurrentLogger.WriteWarning(ex.Message, false);
                }
                finally
                {
                    _localizationManager.RestoreThreadLanguage();
                }

                return false;
            }

            /// <summary>
            /// Closes the active workbook with SaveChanges set to true, so pending edits are
            /// written before it closes. Gives false when no workbook is active or Close throws.
            /// </summary>
            public bool CloseActiveWorkbook()
            {
                _localizationManager.SwitchThreadLanguage();
                try
                {
                    var activeBook = _objExcelApp.ActiveWorkbook;
                    if (activeBook != null)
                    {
                        activeBook.Close(true, Type.Missing, Type.Missing);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.CurrentLogger.WriteError(ex);
                }
                finally
                {
                    _localizationManager.RestoreThreadLanguage();
                }

                return false;
            }

            /// <summary>
            /// Same close-with-save as CloseActiveWorkbook, for a workbook the caller holds. A null
            /// workbook throws inside try, is logged and gives false.
            /// </summary>
            public bool CloseWorkbook(Workbook workbook)
            {
                _localizationManager.SwitchThreadLanguage();
                try
                {
                    workbook.Close(true, Type.Missing, Type.Missing);
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.CurrentLogger.WriteError(ex);
                }
                finally
                {
                    _localizationManager.RestoreThreadLanguage();
                }

                return false;
            }

            /// <summary>
            /// Every optional Workbooks.Open argument is left as Type.Missing, so Excel's own
            /// defaults apply. activate brings the opened book to the front. Returns null after
            /// logging when the open throws, for example for a missing file.
            /// </summary>
            public Excel.Workbook OpenWorkbook(string filePath, bool activate)
            {
                _localizationManager.SwitchThreadLanguage();
                try
                {
                    var book = _objExcelApp.Workbooks.Open(filePath, 
                                                           Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, 
                                                           Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                                           Type.Missing, Type.Missing);
                    if (activate)
                    {
                        book.Activate();
                    }
                    return book;
                }
                catch (Exception ex)
                {
                    Logger.CurrentLogger.WriteError(ex);
                }
                finally
                {
                    _localizationManager.RestoreThreadLanguage();
                }

                return null;
            }

            /// <summary>
            /// Runs OpenWorkbook once, dueTime milliseconds later (200 by default), on a
            /// thread-pool timer thread. The period Timeout.Infinite prevents repeats, and the
            /// callback disposes the timer after the open. The call returns at once and never hands
            /// back the workbook, so a failed open only shows in the log.
            /// </summary>
            public void OpenWorkbookDelayed(string filePath, bool activate, int dueTime = 200)
            {
                System.Threading.Timer timer = null;
                timer = new System.Threading.Timer(obj =>
                {
                    OpenWorkbook(filePath, activate);
                    timer.Dispose();
                }, null, dueTime, System.Threading.Timeout.Infinite);
            }

            /// <summary>
            /// Only raises the flag. A running loop stops at its next check, and work already done,
            /// such as cells already copied, stays in place.
            /// </summary>
            public void AbortOperation()
            {
                _abort = true;
            }

        #region intermediate

            /// <summary>
            /// Copies the active workbook's file to tempFile, opens the copy and prepares it. The
            /// steps are: unprotect its sheets, optionally delete named ranges, write the download
            /// options into SETTINGS, remove autofilters and optionally replace formulas by values.
            /// The copy is then saved and closed, and the user's workbook is only read. Returns
            /// true once the copy is saved; false when no workbook is active, the path or file copy
            /// fails, or any step throws.
            /// </summary>
            public bool GenerateIntermediateWorkbook(string tempFile, ReportProgressDelegate reportProgress, bool? includeValues = false, bool flattenFormulas = false, bool skipNamedrangeDelete = true, string worksheetPassword = "")
            {
                _localizationManager.SwitchThreadLanguage();
                // Cleared here so an abort left over from an earlier run does not stop this one at
                // its first check.
                _abort = false;

                bool displayAlert = true;
                XlCalculation calculationMode = XlCalculation.xlCalculationAutomatic;
                Workbook intermediate = null;

                try
                {
                    //get ready
                    ExitEditMode();
                    // The previous DisplayAlerts and Calculation values are kept so the finally
                    // block can put them back. EnableEvents and ScreenUpdating are simply set back
                    // to true there.
                    displayAlert = _objExcelApp.DisplayAlerts;
                    calculationMode = _objExcelApp.Calculation;
                    _objExcelApp.EnableEvents = false;
                    _objExcelApp.DisplayAlerts = false;
                    _objExcelApp.ScreenUpdating = false;
                    // With manual calculation, Excel does not recalculate after each of the many
                    // cell changes made below.
                    _objExcelApp.Calculation = XlCalculation.xlCalculationManual;

                    Workbook currentBook = _objExcelApp.ActiveWorkbook;
                    if (currentBook != null)
                    {
                        //copy original file, attach to it
                        string filePath = GetWorkbookPath(currentBook);
                        // GetWorkbookPath is null for a never-saved workbook, and File.Copy needs
                        // a file on disk, so that case throws into the catch and the method
                        // returns false. The copy is of the file on disk, so unsaved edits in the
                        // open workbook are not in it.
                        if (string.IsNullOrEmpty(filePath))
                        {
                            throw (new Exception("Failed to copy original file"));
                        }
                        File.Copy(filePath, tempFile, true);
                        // Opening tempFile and activating it makes the copy Excel's active
                        // workbook. The finally block closes it without saving.
                        intermediate = _objExcelApp.Workbooks.Open(tempFile);
                        intermediate.Activate();

                        //progress - keep track of how much we did
                        Names intermediateNames = intermediate.Names;
                        Sheets intermediateSheets = intermediate.Worksheets;
                        // Each name counts as one step and each sheet as five; for example, 30
                        // names and 4 sheets give 50. Name steps only advance when the deletion
                        // below runs, so the reported count can stop short of the total.
                        int totalSteps = intermediateNames.Count + (intermediateSheets.Count * 5);
                        int currentStep = 0;

                        //report progress
                        reportProgress(currentStep, totalSteps);


                        //read settings and unprotect
                        SettingsSheet settings = new SettingsSheet("", "", "", false, false, false, "", "","",null,null);

                        // SETTINGS is read in this same pass, so the skip flag for RU is true only
                        // when SETTINGS comes before RU in sheet order. An RU sheet placed earlier
                        // still sees the default checkRU, which is false.
                        foreach (Worksheet worksheet in intermediateSheets)
                        {
                            if (_abort)
                            {
                                break;
                            }

                            if (worksheet.Name.ToUpper() == "SETTINGS")
                            {
                                settings = GetSettings(worksheet);
                            }
                            bool skip = settings.checkRU && worksheet.Name.ToUpper() == "RU";


                            var ws = new WorksheetProtection(worksheetPassword, worksheet, skip, skip);
                            // Unprotect is called only when a password is given; otherwise the
                            // WorksheetProtection object is built but not used here.
                            if (worksheetPassword != "")
                            {
                                ws.Unprotect();
                            }
                        }

                        //remove named ranges (if settings tell so)
                        if (settings.delNamedRanges && !skipNamedrangeDelete)
                        {
                            // Runs only when the settings turn neither defined-name flag on and
                            // the caller passed skipNamedrangeDelete as false. Names whose Value
                            // is the text =#NAME? are kept and every other name is deleted.
                            // Progress is reported each time the step count reaches a multiple of
                            // 20.
                            foreach (Name name in intermediateNames)
                            {
                                if (_abort)
                                {
                                    break;
                                }

                                if (name.Value != "=#NAME?")
                                {
                                    name.Delete();
                                }

                                currentStep++;
                                if (currentStep % 20 == 0)
                                {
                                    reportProgress(currentStep, totalSteps);
                                }
                            }
                        }

                        //iterate through the worksheets
                        foreach (Worksheet worksheet in intermediateSheets)
                        {
                            if (_abort)
                            {
                                break;
                            }

                            //set download pallet option and language in settings
                            if (worksheet.Name.ToUpper() == "SETTINGS" && includeValues != null)
                            {
                                //we only need to do this, if includeValues != null, otherwise just leave it as it is
                                Range dlPalletCol = worksheet.Cells[28, 1] as Range;
                                // Row 28 holds the download-pallet flag: column A the key, B a
                                // label, C the value. Key and label are written only when A28 is
                                // empty, while C28 is always overwritten with lower-case true or
                                // false, the form GetSetting parses. These fixed rows are used
                                // whatever the SETTINGS layout version.
                                Range dlPalletText = worksheet.Cells[28, 2] as Range;
                                Range dlPalletValue = worksheet.Cells[28, 3] as Range;

                                if (dlPalletCol.Value2 == null)
                                {
                                    dlPalletCol.Value2 = "DownloadPalletContent";
                                    dlPalletText.Value2 = "Download pallet content";
                                }
                                dlPalletValue.Value2 = ((bool)includeValues).ToString().ToLower();


                                // Rows 26 and 27 get their language keys and labels the same way,
                                // only when column A is empty. Their value cells in column C are
                                // left untouched.
                                Range langForAllCol = worksheet.Cells[26, 1] as Range;
                                Range langForAllText = worksheet.Cells[26, 2] as Range;
                                if (langForAllCol.Value2 == null)
                                {
                                    langForAllCol.Value2 = "LangForAll";
                                    langForAllText.Value2 = "Language for all pallet";
                                }

                                Range langRowCol = worksheet.Cells[27, 1] as Range;
                                Range langRowText = worksheet.Cells[27, 2] as Range;
                                if (langRowCol.Value2 == null)
                                {
                                    langRowCol.Value2 = "LangRow";
                                    langRowText.Value2 = "Lang Row for unit";
                                }
                            }


                            //remove filters on worksheets
                            if (worksheet.AutoFilter != null)
                            {
                                // Turning AutoFilterMode off removes the filter and shows the rows
                                // it had hidden, so the saved copy has no filtered-out rows.
                                worksheet.AutoFilterMode = false;
                            }

                            //flatten formulas (keep on separate line for better performance)
                            if (flattenFormulas)
                            {
                                // Copying the used range and pasting it back as values over the
                                // same cells replaces each formula with its current result.
                                // Calculation is manual at this point, so these are the results as
                                // last computed before the method switched it off.
                                worksheet.UsedRange.Copy(Type.Missing);
                                worksheet.UsedRange.PasteSpecial(XlPasteType.xlPasteValues, XlPasteSpecialOperation.xlPasteSpecialOperationNone, Type.Missing, Type.Missing);
                            }

                            //report progress
                            currentStep += 5;
                            // Each sheet adds five steps, and a report is made only when the count
                            // lands on a multiple of 20. For example, with no names deleted,
                            // reports happen after the fourth and the eighth sheet.
                            if (currentStep % 20 == 0)
                            {
                                reportProgress(currentStep, totalSteps);
                            }
                        }

                        //save and close
                        _objExcelApp.Calculation = calculationMode;
                        // Calculation mode is put back before Save, so the copy is not saved in
                        // manual mode. The finally block sets it once more.
                        intermediate.Save();

                        // Returning inside try still runs the finally, which closes the already
                        // saved copy without saving again and restores Excel's settings.
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.CurrentLogger.WriteError(ex);
                }
                finally
                {
                    //clean up
                    if (intermediate != null)
                    {
                        // Closed without saving: on success the copy was saved just above, and on
                        // failure the half-prepared state is dropped. tempFile itself stays on
                        // disk.
                        intermediate.Close(false, Type.Missing, Type.Missing);
                    }
                    _objExcelApp.DisplayAlerts = displayAlert;
                    _objExcelApp.Calculation = calculationMode;
                    _objExcelApp.EnableEvents = true;
                    _objExcelApp.ScreenUpdating = true;

                    // The copy methods hide workbook windows while they work. Making the active
                    // window visible again undoes that for whichever window is now in front.
                    Window window = _objExcelApp.ActiveWindow;
                    if (window != null)
                    {
                        window.Visible = true;
                    }

                    _localizationManager.RestoreThreadLanguage();
                }

                return false;
            }

        #endregion

        #region grab new data

            /// <summary>
            /// Writes sourceFileContent to a temporary workbook, opens it hidden and moves its
            /// contents into targetBook, or into the active workbook when targetBook is null.
            /// targetBook is then saved if it has a file on disk. copyCellByCell picks CopyValues,
            /// which writes constant values only, instead of CopyWorksheets, which pastes whole
            /// ranges. Errors are logged and not rethrown, so the caller gets no failure signal.
            /// </summary>
            public void CopyValuesToWorkbook(byte[] sourceFileContent, Workbook targetBook, List<CellInfo> listCellsWithFormula, ReportProgressDelegate reportProgress, bool deleteWorksheetsNotInSource = false, bool copyCellByCell = false, bool copyOnlyPalletsAndSettingsSheets = false, string worksheetPassword = "")
            {
                _localizationManager.SwitchThreadLanguage();
                _abort = false;

                string tempFilename = string.Empty;
                Workbook sourceBook = null;
                bool closeTargetBook = false;
                bool displayAlert = true;
                XlCalculation calculationMode = XlCalculation.xlCalculationAutomatic;

                try
                {
                    //get ready
                    displayAlert = _objExcelApp.DisplayAlerts;
                    calculationMode = _objExcelApp.Calculation;
                    _objExcelApp.EnableEvents = false;
                    _objExcelApp.DisplayAlerts = false;
                    _objExcelApp.ScreenUpdating = false;
                    _objExcelApp.Calculation = XlCalculation.xlCalculationManual;

                    //save source to file and open it
                    if (targetBook != null)
                    {
                        // A target passed in is brought to the front with its window hidden, and
                        // closeTargetBook marks it for closing in the finally block. The active
                        // workbook used otherwise is neither hidden nor closed.
                        closeTargetBook = true;
                        targetBook.Activate();
                        _objExcelApp.ActiveWindow.Visible = false;
                    }
                    else
                    {
                        targetBook = _objExcelApp.ActiveWorkbook;
                    }

                    //correct extension based on the active workbook
                    string tempSource = Path.GetTempFileName();
                    // The extension comes from the active workbook, which is targetBook itself
                    // after the Activate above. GetTempFileName creates an empty .tmp file, which
                    // File.Move renames, for example from tmpA1B2.tmp to tmpA1B2.xlsm, before the
                    // bytes are written. .xlsx is used when the target has no file on disk.
                    string extension = GetActiveWorkbookExtension();
                    tempFilename = tempSource.Replace(".tmp", extension != string.Empty ? extension : ".xlsx");
                    File.Move(tempSource, tempFilename);
                    File.WriteAllBytes(tempFilename, sourceFileContent);
                    
                    sourceBook = _objExcelApp.Workbooks.Open(tempFilename, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                    // Opening the source makes its window the active one, so this hides the source
                    // workbook, not the target.
                    _objExcelApp.ActiveWindow.Visible = false;

                    //copy values (per cell or worksheet at a time)
                    if (copyCellByCell)
                    {
                        CopyValues(sourceBook, targetBook, listCellsWithFormula, reportProgress, deleteWorksheetsNotInSource, copyOnlyPalletsAndSettingsSheets, worksheetPassword);
                    }
                    else
                    {
                        CopyWorksheets(sourceBook, targetBook, reportProgress, deleteWorksheetsNotInSource, copyOnlyPalletsAndSettingsSheets, worksheetPassword);
                    }

                    //finish up
                    _objExcelApp.Calculation = calculationMode;

                    // GetWorkbookPath is null for a never-saved workbook or one whose file is
                    // gone; in that case Save is skipped.
                    if (GetWorkbookPath(targetBook) != null) //not new file
                    {
                        targetBook.Save();
                    }
                }
                catch (Exception ex)
                {
                    Logger.CurrentLogger.WriteError(ex);
                }
                finally
                {
                    //clean up
                    if (sourceBook != null)
                    {
                        // The source is closed without saving before the temporary file is deleted
                        // further down, since Excel keeps a loaded workbook's file open.
                        sourceBook.Close(false, Type.Missing, Type.Missing);
                    }

                    if (closeTargetBook)
                    {
                        // Only a target the caller passed in is closed here. It is closed without
                        // saving, after the Save above.
                        targetBook.Close(false, Type.Missing, Type.Missing);
                    }

                    // Alerts and calculation get their saved values back, and events and screen
                    // updating are set to true. The hidden source window went away when the source
                    // was closed.
                    _objExcelApp.DisplayAlerts = displayAlert;
                    _objExcelApp.Calculation = calculationMode;
                    _objExcelApp.EnableEvents = true;
                    _objExcelApp.ScreenUpdating = true;

                    _localizationManager.RestoreThreadLanguage();

                    // The check is needed because tempFilename is still empty when the failure
                    // came before the temporary path was built, and File.Exists returns false for
                    // an empty path.
                    if (File.Exists(tempFilename))
                    {
                        File.Delete(tempFilename);
                    }
                }
            }

            /// <summary>
            /// Cross-sheet formulas pasted from sourceBook can refer to it as an external workbook.
            /// If targetBook lists sourceBook's full name among its Excel links, ChangeLink
            /// repoints those links to targetBook itself, so the formulas read the target's own
            /// sheets once the temporary source is closed and deleted. When there are no links,
            /// LinkSources returns no array and nothing happens.
            /// </summary>
            public void UpdateLinkSourcesIfNeeded(Workbook sourceBook, Workbook targetBook)
            {
                var linkSources = targetBook.LinkSources(XlLinkType.xlLinkTypeExcelLinks) as Array;
                if (linkSources != null)
                {
                    if (Array.IndexOf(linkSources, sourceBook.FullName) >= 0)
                    {
                        targetBook.ChangeLink(sourceBook.FullName, targetBook.FullName, XlLinkType.xlLinkTypeExcelLinks);
                    }
                }
            }

            /// <summary>
            /// Records the sheet index, row and column of every formula cell in the used ranges of
            /// the given workbook. CopyValues uses such a list to leave those cells unwritten.
            /// Sheets without formulas are skipped through GetSpecialCells. Returns null when an
            /// abort arrives during the scan or any Excel call throws.
            /// </summary>
            public List<CellInfo> GetCellsWithFormula(Workbook workbook)
            {
                _localizationManager.SwitchThreadLanguage();
                try
                {
                    // The flag is cleared before the scan starts, so an abort only counts if it
                    // arrives while the scan runs. It is checked after each cell is added, and the
                    // partial list is then dropped.
                    _abort = false;
                    var listCellsWithFormula = new List<CellInfo>();

                    foreach (Worksheet worksheet in workbook.Sheets)
                    {
                        Range formulas = GetSpecialCells(worksheet, XlCellType.xlCellTypeFormulas);

                        if (formulas != null)
                        {
                            foreach (Range formula in formulas)
                            {
                                // WorksheetIndex is the sheet's position in the workbook, not its
                                // name, so CopyValues later matches each cell by the target
                                // sheet's position.
                                listCellsWithFormula.Add(new CellInfo { WorksheetIndex = worksheet.Index, Row = formula.Row, Column = formula.Column });

                                if (_abort)
                                {
                                    return null;
                                }
                            }
                        }
                    }

                    return listCellsWithFormula;
                }
                catch (Exception ex)
                {
                    Logger.CurrentLogger.WriteError(ex);
                }
                finally
                {
                    _localizationManager.RestoreThreadLanguage();
                }

                return null;
            }

            /// <summary>
            /// The used cells of the given type, or null when the sheet has none: SpecialCells
            /// throws then.
            /// </summary>
            private static Range GetSpecialCells(Worksheet worksheet, XlCellType type)
            {
                try
                {
                    return worksheet.UsedRange.SpecialCells(type, Type.Missing);
                }
                catch
                {
                    return null;
                }
            }
        #endregion

        #region hide/show data

            /// <summary>
            /// RangeSelection returns the selected cells of the active window even when a shape or
            /// chart is selected instead.
            /// </summary>
            public Range GetCurrentSelection()
            {
                return _objExcelApp.ActiveWindow.RangeSelection;
            }

            /// <summary>
            /// Hides each row or column of the PALLETS sheet whose marker cell is empty, or shows
            /// it again when hide is false, then records hide in SETTINGS. With transpose set, the
            /// marker for each row is read from column relevantColumnsRows; otherwise the marker
            /// for each column is read from row relevantColumnsRows. Nothing happens when
            /// relevantColumnsRows is empty.
            /// </summary>
            public void HideShowNotRelevantData(bool hide, string worksheetPassword = "")
            {
                if (IsEditing())
                {
                    //exit current cell edit mode by sending Enter
                    _objExcelApp.ActiveCell.Activate();
                    // Object-model changes fail while a cell is being edited, so Enter is sent to
                    // commit the edit and the whole method runs again 2 ms later on a timer
                    // thread. This call returns without doing any work, and a retry that still
                    // finds edit mode repeats the same cycle.
                    _objExcelApp.SendKeys("{ENTER}", true);

                    System.Threading.Timer timer = null;
                    timer = new System.Threading.Timer(obj =>
                                      {
                                          HideShowNotRelevantData(hide, worksheetPassword);
                                          timer.Dispose();
                                      }, null, 2, System.Threading.Timeout.Infinite);
                    return;
                }


                // GetActiveWorkbook returns null when nothing is open, and reading Worksheets on
                // that null throws. There is no try block in this method, so that exception
                // reaches the caller.
                Sheets worksheets = GetActiveWorkbook().Worksheets;
                Worksheet dataWorksheet = null;
                // These defaults have an empty relevantColumnsRows, so a workbook without a
                // SETTINGS sheet ends at the early return below. SETTINGS and PALLETS are matched
                // by name in any letter case.
                SettingsSheet settings = new SettingsSheet("", "", "", false, false, false, "", "", "");
                
                foreach (Worksheet worksheet in worksheets)
                {
                    if (worksheet.Name.ToUpper() == "SETTINGS")
                    {
                        settings = GetSettings(worksheet);
                    }
                    else if (worksheet.Name.ToUpper() == "PALLETS")
                    {
                        dataWorksheet = worksheet;
                    }
                }

                //if nothing is set break execution
                if (settings.relevantColumnsRows == string.Empty)
                {
                    return;
                }

                // Unprotect runs only when a password is given. After the loop the sheet is
                // protected again with the PALLETS lock ranges listed in SETTINGS.
                var ws = new WorksheetProtection(worksheetPassword, dataWorksheet, false, false);
                if (worksheetPassword != "")
                {
                    ws.Unprotect();
                }

                //loop each column or row, depending on how we need to approach it
                if (settings.transpose)
                {
                    
                    // Rows are scanned from first up to the used range's row count. When the used
                    // range starts at row 1, that count is also its last row number, for example
                    // rows 5 to 40.
                    int first = (dataWorksheet.Rows[settings.firstDataColumn] as Range).Row;

                    for (int i = dataWorksheet.UsedRange.Rows.Count, j = first; j <= i; j++)
                    {
                        // Cells takes the column from relevantColumnsRows as a letter such as D. A
                        // null or empty cell in that column hides or shows its entire row.
                        Range cell = dataWorksheet.Cells[j, settings.relevantColumnsRows] as Range;

                        if (cell.Value2 == null || cell.Value2.ToString() == string.Empty)
                        {
                            cell.EntireRow.Hidden = hide;
                        }
                    }
                }
                else
                {
                    // Columns are scanned the same way, from firstDataColumn up to the used
                    // range's column count, and each column's marker is its cell in row
                    // relevantColumnsRows.
                    int first = (dataWorksheet.Columns[settings.firstDataColumn] as Range).Column;

                    for (int i = dataWorksheet.UsedRange.Columns.Count, j = first; j <= i; j++)
                    {
                        Range cell = dataWorksheet.Cells[settings.relevantColumnsRows, j] as Range;

                       if (cell.Value2 == null || cell.Value2.ToString() == string.Empty)
                        {
                            cell.EntireColumn.Hidden = hide;
                        }
                    }
                }

                // Find returns a default pair, whose Value is null, when SETTINGS lists no lock
                // ranges for this sheet, so Protect then receives null.
                if (worksheetPassword != "")
                {
                    //re-protect with current password
                    ws.Protect(settings.rangesToLock.Find(r => r.Key.ToUpper() == dataWorksheet.Name.ToUpper()).Value);
                }

                // The flag is stored only after the loop, so an exception above leaves the stored
                // setting unchanged.
                SetHideNotRelevantDataSetting(hide);
            }


            /// <summary>
            /// Stores hide in cell D37 of the SETTINGS sheet, or D33 when that sheet has no address
            /// line in row 1. The cell is written only when the stored value differs. workbook
            /// defaults to the active workbook.
            /// </summary>
            public void SetHideNotRelevantDataSetting(bool hide, Workbook workbook = null)
            {
                if (workbook == null)
                {
                    workbook = GetActiveWorkbook();
                }

                foreach (Worksheet worksheet in workbook.Worksheets)
                {
                    if (worksheet.Name.ToUpper() == "SETTINGS")
                    {
                        if (GetSetting<bool>(worksheet, ExcelHelper.SettingKey.ColHideNotRelevantData) != hide) //only update setting if it isn't already set
                        {
                            SetSetting<bool>(worksheet, ExcelHelper.SettingKey.ColHideNotRelevantData, hide);
                        }
                    }
                }
            }

            /// <summary>
            /// Reads the same cell as SetHideNotRelevantDataSetting from the first SETTINGS sheet
            /// found. Returns false when there is no such sheet or the cell does not parse as a
            /// boolean.
            /// </summary>
            public bool GetHideNotRelevantDataSetting(Workbook workbook = null)
            {
                if (workbook == null)
                {
                    workbook = GetActiveWorkbook();
                }

                foreach (Worksheet worksheet in workbook.Worksheets)
                {
                    if (worksheet.Name.ToUpper() == "SETTINGS")
                    {
                        return GetSetting<bool>(worksheet, ExcelHelper.SettingKey.ColHideNotRelevantData);
                    }
                }

                return false;
            }

        #endregion

            /// <summary>
            /// Builds one pair per selected cell. The key is product code + batch + "_" + load
            /// unit, for example "P12" + "B7" + "_" + "3" gives "P12B7_3". The value is the cell
            /// text, or null for an empty cell. Codes come from the first sheet. Returns null when
            /// the code column, batch row or load-unit row setting is missing, or when any of the
            /// three parts is empty for a selected cell.
            /// </summary>
            public List<KeyValuePair<string, string>> GetUnitIdsFromSelection()
            {
                List<KeyValuePair<string, string>> data = new List<KeyValuePair<string, string>>();

                //get a handle on the selection and the sheets
                Range selection = _objExcelApp.ActiveWindow.RangeSelection;
                Sheets worksheets = GetActiveWorkbook().Worksheets;
                Worksheet worksheet = null;

                //we'll always only need the first one
                foreach (Worksheet sheet in worksheets)
                {
                    // The selection belongs to the active sheet, but its row and column numbers
                    // are looked up on this first sheet, so the two must share one layout for the
                    // keys to match.
                    worksheet = sheet;
                    break;
                }


                string productCodeColumn = null;
                string productBatchRow = null;
                string productLoadUnitRow = null;

                //look for the settings
                foreach (Worksheet sheet in worksheets)
                {
                    if (sheet.Name.ToUpper() == "SETTINGS")
                    {
                        // Cells C6, C10 and C12 are read directly here, 4 rows higher without the
                        // address line, as GetSetting reads them.
                        int shift = SettingsHaveHttpHeader(sheet) ? 0 : 4;
                        Range productCodeRange = sheet.Cells[(int)ExcelHelper.SettingKey.PalletCode - shift, (int)ExcelHelper.SettingKey.ColValue] as Range;
                        if (productCodeRange.Value2 != null)
                        {
                            productCodeColumn = productCodeRange.Value2.ToString();
                        }

                        Range productBatchRange = sheet.Cells[10 - shift, (int)ExcelHelper.SettingKey.ColValue] as Range;
                        if (productBatchRange.Value2 != null)
                        {
                            productBatchRow = productBatchRange.Value2.ToString();
                        }

                        Range productLoadUnitRange = sheet.Cells[12 - shift, (int)ExcelHelper.SettingKey.ColValue] as Range;
                        if (productLoadUnitRange.Value2 != null)
                        {
                            productLoadUnitRow = productLoadUnitRange.Value2.ToString();
                        }
                    }
                }

                if (string.IsNullOrEmpty(productCodeColumn) || string.IsNullOrEmpty(productBatchRow) || string.IsNullOrEmpty(productLoadUnitRow))
                {
                    return null;
                }

                //loop the selection and store the data in a list
                foreach (Range cell in selection)
                {
                    // The code column, batch row and load-unit row are strings read from SETTINGS,
                    // passed straight to Cells. The code comes from the selected cell's row; the
                    // batch and the load unit come from its column.
                    Range productCodeCell = worksheet.Cells[cell.Row, productCodeColumn] as Range;

                    Range productBatchCell = worksheet.Cells[productBatchRow, cell.Column] as Range;

                    Range productLoadUnitCell = worksheet.Cells[productLoadUnitRow, cell.Column] as Range;

                    // A single incomplete cell discards the whole result, not just that one pair.
                    if (productCodeCell.Value2 == null || productBatchCell.Value2 == null || productLoadUnitCell.Value2 == null)
                    {
                        return null;
                    }

                    data.Add(
                        new KeyValuePair<string, string>(
                                string.Format("{0}{1}_{2}", productCodeCell.Value2.ToString(), productBatchCell.Value2.ToString(), productLoadUnitCell.Value2.ToString()),
                                cell.Value2 != null ? cell.Value2.ToString() : null
                            )
                    );
                }

                return data;
            }

            /// <summary>
            /// Turning Interactive off and on again throws while a cell is being edited, and that
            /// exception is the signal used here. When Interactive is already false, no test is
            /// made and false is returned.
            /// </summary>
            public bool IsEditing() 
            {
                if (_objExcelApp.Interactive)
                {
                    try
                    {
                        _objExcelApp.Interactive = false;
                        _objExcelApp.Interactive = true;
                    }
                    catch (Exception)
                    {
                        return true;
                    }
                }

                return false;
            }

        #endregion

        #region helpers

            /// <summary>
            /// Joins Path and Name with a backslash and returns the result only if that file
            /// exists; for example, C:\Data and Plan.xlsx give C:\Data\Plan.xlsx. A new workbook
            /// has an empty Path, so it gives null, and so does a saved book whose file has since
            /// been moved.
            /// </summary>
            protected string GetWorkbookPath(Workbook workbook)
            {
                string path = workbook.Path;
                string fileName = workbook.Name;

                if (!string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(fileName))
                {
                    path += "\\" + fileName;
                    if (File.Exists(path))
                    {
                        return path;
                    }
                }

                return null;
            }

            //copying values from source to target
            //copies cell by cell. slow, but darn thorough - use this when things are broken (or worksheets are combined into single sheet)
            protected void CopyValues(Workbook sourceBook, Workbook targetBook, List<CellInfo> listCellsWithFormula, ReportProgressDelegate reportProgress, bool deleteWorksheetsNotInSource = false, bool copyOnlyPalletsAndSettingsSheets = false, string worksheetPassword = "")
            {
                //create worksheets if needed
                Sheets worksheetsTarget = targetBook.Worksheets;
                // Target sheets are looked up by name, and a missing one is created after the last
                // target sheet. Settings come from the source workbook's SETTINGS sheet.
                int countTarget = worksheetsTarget.Count;

                Sheets worksheetsSource = sourceBook.Worksheets;
                int countSource = worksheetsSource.Count;

                int current = 0;
  
                //report progress
                reportProgress(current, countSource);

                // These defaults apply when the source has no SETTINGS sheet: multisheet holds
                // only PALLETS, checkRU is false and there are no lock ranges.
                SettingsSheet settings = new SettingsSheet("", "", "", false, false, false, "", "","");

                foreach (Worksheet worksheet in worksheetsSource)
                {
                    if (worksheet.Name.ToUpper() == "SETTINGS")
                    {
                        settings = GetSettings(worksheet);
                    }
                }
           

                //copy values cell by cell
                foreach (Worksheet sourceWorksheet in worksheetsSource)
                {

                    // A sheet is copied unless all three hold: it is not in multisheet, it is not
                    // SETTINGS, and copyOnlyPalletsAndSettingsSheets is set. With the flag off,
                    // every sheet is copied; with it on and default settings, only PALLETS and
                    // SETTINGS are.
                    if ( ! ( ! settings.multisheet.Contains(sourceWorksheet.Name.ToUpper()) & 
                                sourceWorksheet.Name.ToUpper() != "SETTINGS" &
                                copyOnlyPalletsAndSettingsSheets))
                    {
                        //get or create target worksheet to use
                        Worksheet targetWorksheet;
                        try
                        {
                            // The Sheets indexer throws for an unknown name. The catch then
                            // creates the sheet after the current last one and gives it the source
                            // sheet's name.
                            targetWorksheet = (Worksheet)worksheetsTarget[sourceWorksheet.Name];
                        }
                        catch (Exception)
                        {
                            Worksheet lastSheet = (Worksheet)worksheetsTarget[worksheetsTarget.Count];
                            targetWorksheet = (Worksheet)worksheetsTarget.Add(Type.Missing, lastSheet, Type.Missing, Type.Missing);
                            targetWorksheet.Name = sourceWorksheet.Name;
                            countTarget = worksheetsTarget.Count;
                        }

                        // skip is true only for a sheet named RU when SETTINGS turns checkRU on.
                        // It is passed twice to WorksheetProtection, and it also forces the
                        // unprotect step even when no password is given.
                        bool skip = settings.checkRU && sourceWorksheet.Name.ToUpper() == "RU";

                        WorksheetProtection targetWs = new WorksheetProtection(worksheetPassword, targetWorksheet, skip, skip);
                        if (worksheetPassword != "" || skip) { 
                            targetWs.Unprotect();
                        }

                        if (sourceWorksheet.Name.ToUpper() == "RU")
                        {
                            // Deleting all cells of the target RU sheet clears contents and
                            // formats alike, so nothing old remains beside the newly copied
                            // values.
                            targetWorksheet.Cells.Delete();
                        }

                        //copy cell by cell
                        Range targetCells = targetWorksheet.Cells;


                        // Only constants are read. SpecialCells throws when a sheet has none, and
                        // such a sheet has nothing to copy.
                        Range constants = GetSpecialCells(sourceWorksheet, XlCellType.xlCellTypeConstants);
                        if (constants != null)
                        {
                            foreach (Range cell in constants)
                            {
                                // An abort returns in the middle of a sheet, leaving it partly
                                // written and later sheets untouched. CopyValuesToWorkbook still
                                // saves and cleans up afterwards.
                                if (_abort)
                                {
                                    return;
                                }

                                // Value2 carries only the raw value, so the target keeps its own
                                // formats. Each cell is looked up in listCellsWithFormula by
                                // targetWorksheet.Index, row and column, and a position found
                                // there keeps its target formula.
                                int row = cell.Row;
                                int column = cell.Column;

                                //don't update cells with formulas in the source workbook
                                if (!IsFormulaCell(listCellsWithFormula, targetWorksheet.Index, row, column))
                                {
                                    (targetCells[row, column] as Range).Value2 = cell.Value2;
                                }
                            }
                        }

                        //update source link if needed
                        UpdateLinkSourcesIfNeeded(sourceBook, targetBook);

                        // Protect receives null lock ranges here, whereas CopyWorksheets passes
                        // the sheet's ranges from SETTINGS.
                        if (worksheetPassword != "" || skip) {
                            targetWs.Protect(null);
                        }


                        // Only the RU sheet gets its widths for columns A to K from the source,
                        // since writing values does not carry column widths.
                        if (sourceWorksheet.Name.ToUpper() == "RU") { 
                            string[] columnsToCopy = { "A","B","C","D","E","F","G","H","I","J","K"};
                            foreach (string columnLetter in columnsToCopy)
                            {
                                (targetWorksheet.Columns[columnLetter] as Range).ColumnWidth = (sourceWorksheet.Columns[columnLetter] as Range).ColumnWidth;
                            }
                        }

                        //report progress
                        current++;
                        // Progress counts only the sheets actually copied, against the full source
                        // count. When sheets are skipped, the last report stays below the total,
                        // for example 3 of 5.
                        reportProgress(current, countSource);
                    }
                }

                //delete target worksheets that doesn't exist in source
                if (deleteWorksheetsNotInSource)
                {
                    // Every target sheet whose name the source lacks is deleted. Alerts were
                    // turned off in CopyValuesToWorkbook, so Excel does not ask for confirmation.
                    foreach (Worksheet targetWorksheet in worksheetsTarget)
                    {
                        bool exists;
                        try
                        {
                            object sourceSheet = worksheetsSource[targetWorksheet.Name];
                            exists = true;
                        }
                        catch (Exception)
                        {
                            exists = false;
                        }

                        if (!exists)
                        {
                            targetWorksheet.Delete();
                        }
                    }
                }
            }

            //copying values from source to target
            //copies worksheet at a time. use CopyValues() in case there's any problems
            protected void CopyWorksheets(Workbook sourceBook, Workbook targetBook, ReportProgressDelegate reportProgress, bool deleteWorksheetsNotInSource = false, bool copyOnlyPalletsAndSettingsSheets = false, string worksheetPassword = "")
            {
                //create worksheets if needed
                Sheets worksheetsTarget = targetBook.Worksheets;

                // Ranges go through Copy and PasteSpecial on the clipboard, so values, formulas
                // and formatting travel together. Sheets listed in multisheet get the row and
                // column handling below, and all other sheets get a plain used-range paste.
                int countTarget = worksheetsTarget.Count;

                Sheets worksheetsSource = sourceBook.Worksheets;
                int countSource = worksheetsSource.Count;

                int current = 0;

                //report progress
                reportProgress(current, countSource);

                //get this, it's handy later
                Worksheet activeTargetSheet = (Worksheet)targetBook.ActiveSheet;


                //find out the settings for handling multi sheet thing for choosen sheet/worksheet
                SettingsSheet settings = new SettingsSheet("", "", "", false, false, false, "", "", "");
                // The loop stops at the SETTINGS sheet; without one, the defaults apply, with
                // PALLETS as the only multisheet entry.
                foreach (Worksheet worksheet in worksheetsSource)
                {
                    if (worksheet.Name.ToUpper() == "SETTINGS")
                    {
                        settings = GetSettings(worksheet);
                        break;
                    }
                }

                //copy sheets one by one
                foreach (Worksheet sourceWorksheet in worksheetsSource)
                {
                    //get or create target worksheet to use
                    Worksheet targetWorksheet;
                    try
                    {
                        // A missing target sheet is created after the last one and named after the
                        // source, as in CopyValues.
                        targetWorksheet = (Worksheet)worksheetsTarget[sourceWorksheet.Name];
                    }
                    catch (Exception)
                    {
                        Worksheet lastSheet = (Worksheet) worksheetsTarget[worksheetsTarget.Count];
                        targetWorksheet = (Worksheet) worksheetsTarget.Add(Type.Missing, lastSheet, Type.Missing, Type.Missing);
                        targetWorksheet.Name = sourceWorksheet.Name;
                        countTarget = worksheetsTarget.Count;
                    }

                    bool skip = settings.checkRU && sourceWorksheet.Name.ToUpper() == "RU";

                    WorksheetProtection targetWs = new WorksheetProtection(worksheetPassword, targetWorksheet, skip, skip);
                    if (worksheetPassword != "" || skip)
                    {
                        targetWs.Unprotect();
                    }

                    if (sourceWorksheet.Name.ToUpper() == "RU")
                    {
                        targetWorksheet.Cells.Delete();
                    }

                    //copy range
                    if (settings.multisheet.Contains(sourceWorksheet.Name.ToUpper()))
                    {
                        // With transpose set, the whole source used range is pasted at the
                        // top-left cell of the target's used range, and no row boundaries are
                        // applied.
                        if (settings.transpose)      
                        {
                            sourceWorksheet.UsedRange.Copy(Type.Missing);
                            targetWorksheet.UsedRange.PasteSpecial(XlPasteType.xlPasteAll, XlPasteSpecialOperation.xlPasteSpecialOperationNone, Type.Missing, Type.Missing);
                        }
                        else if (settings.firstDataRow != "")
                        {
                            //paste pallets with the correct format for the sheet. exclude lines belonging to other sheets (non pallet rows)

                            int data_row = 0;
                            // A firstDataRow that is not a number leaves data_row at 0.
                            Int32.TryParse(settings.firstDataRow, out data_row);
                            // last is the last filled row of the pallet column in the target,
                            // found by binary search over the target's used rows.
                            // target_adapted_last raises it to at least data_row; for example,
                            // data_row 5 and last 3 give 5, so the target range spans at least one
                            // row.
                            int last = GetWorksheetLastUsedRowBinary(targetWorksheet, 1, targetWorksheet.UsedRange.Rows.Count, settings.palletColumn);
                            int target_adapted_last = last>=data_row?last:data_row;
                            int totalOfColumns = sourceWorksheet.UsedRange.Columns.Count;

                            //select columns to delete (don't copy the multisheet duplicated lines)

                            List<int> columnsToDelete = new List<int>();

                            //get blue codes

                            int blueCodeRow = 0;
                            // The source row named by notDownloadNotUploadRow is scanned across
                            // the used columns. Every cell reading ND, in any case, marks its
                            // column for exclusion, collected left to right. A row setting of 0 or
                            // a non-number skips the scan.
                            Int32.TryParse(settings.notDownloadNotUploadRow, out blueCodeRow);

                            //get deleted columns

                            if (blueCodeRow>0)
                            {
                                var blue = sourceWorksheet.get_Range(sourceWorksheet.Cells[blueCodeRow, 1], sourceWorksheet.Cells[blueCodeRow, totalOfColumns]);
                                if (blue != null)
                                {
                                    foreach (Range code in blue)
                                    {
                                        if (code.Value2!=null)
                                        {
                                            if (code.Value2.ToString().ToUpper()=="ND")
                                            {
                                                columnsToDelete.Add(code.Column);
                                            }
                                        }
                                    }
                                }
                            }

                            //make the transposition if no blue code was found


                            if (columnsToDelete.Count == 0)
                            {
                                // Entire rows from firstDataRow to the source's last pallet row
                                // are taken. The target's formats are first pasted onto the source
                                // rows, then the source rows are pasted in full over the target
                                // rows. The target thus keeps its own formatting while taking the
                                // source's values and formulas, and only the temporary source is
                                // altered by the first paste.
                                Range sheetData = sourceWorksheet.get_Range("A" + settings.firstDataRow, sourceWorksheet.Cells[GetWorksheetLastUsedRowBinary(sourceWorksheet, 1, sourceWorksheet.UsedRange.Rows.Count, settings.palletColumn), 1]).EntireRow;
                                Range targetSheetData = targetWorksheet.get_Range("A"+ settings.firstDataRow, targetWorksheet.Cells[target_adapted_last, 1]).EntireRow;

                                targetSheetData.Copy(Type.Missing);
                                sheetData.PasteSpecial(XlPasteType.xlPasteFormats, XlPasteSpecialOperation.xlPasteSpecialOperationNone, false, false);

                                sheetData.Copy(Type.Missing);
                                targetSheetData.PasteSpecial(XlPasteType.xlPasteAll, XlPasteSpecialOperation.xlPasteSpecialOperationNone, Type.Missing, Type.Missing);
                            }
                            else //apply transposition considering that the first row (not columns) will also contain the data from other sheets
                            {
                                int from_column = 1;
                                int to_column = 1;

                                // Copies the runs of columns between ND columns and never an ND
                                // column itself; the extra pass at count equal to Count copies the
                                // run after the last ND column. Example with ND columns 1 and 4
                                // and 8 used columns: column 1 equals from_column and is stepped
                                // over, columns 2 to 3 are copied, then columns 5 to 8.
                                for (int count = 0; count <= columnsToDelete.Count; count++)
                                {
                                    int actual;

                                    if (count == columnsToDelete.Count)
                                    {
                                        to_column = sourceWorksheet.UsedRange.Columns.Count;
                                        actual = to_column;
                                    }
                                    else
                                    {
                                        actual = columnsToDelete[count];
                                        // An ND column sitting at from_column means the run before
                                        // it is empty, so the loop only steps past it. Adjacent ND
                                        // columns 3 and 4, for instance, give a copy of 1 to 2 and
                                        // then this step for column 4.
                                        if (actual==from_column)
                                        {
                                            from_column++;
                                            continue;
                                        }
                                        to_column = actual-1;
                                    }

                                    if (from_column <= to_column)
                                    {
                                        // Each run gets the same formats-then-content pasting as
                                        // the whole-row case, limited to columns from_column to
                                        // to_column and to rows data_row through the last pallet
                                        // row.
                                        Range sheetData = sourceWorksheet.get_Range(sourceWorksheet.Cells[data_row, from_column], sourceWorksheet.Cells[GetWorksheetLastUsedRowBinary(sourceWorksheet, 1, sourceWorksheet.UsedRange.Rows.Count, settings.palletColumn), to_column]);
                                        Range targetSheetData = targetWorksheet.get_Range(targetWorksheet.Cells[data_row, from_column], targetWorksheet.Cells[target_adapted_last, to_column]);

                                        targetSheetData.Copy(Type.Missing);
                                        sheetData.PasteSpecial(XlPasteType.xlPasteFormats, XlPasteSpecialOperation.xlPasteSpecialOperationNone, false, false);

                                        sheetData.Copy(Type.Missing);
                                        targetSheetData.PasteSpecial(XlPasteType.xlPasteAll, XlPasteSpecialOperation.xlPasteSpecialOperationNone, Type.Missing, Type.Missing);

                                        // Moving to actual plus one steps past the ND column. On
                                        // the final pass actual is the last used column, so
                                        // from_column ends beyond the range.
                                        from_column = actual+1;
                                    }
                                }
                            }


                        }

                    }
                    else
                    {
                        // SETTINGS is always pasted. Other sheets outside multisheet are left out
                        // when copyOnlyPalletsAndSettingsSheets is set, and continue then also
                        // skips the widths, selection, link update, protection and progress steps
                        // for them.
                        if (sourceWorksheet.Name.ToUpper() == "SETTINGS")
                        {
                            //not delete the SETTINGS sheet
                        }
                        else
                        {
                            if (copyOnlyPalletsAndSettingsSheets)
                            {
                                continue;
                            }
                        }

                        //copy all used range
                        Range sourceCells = sourceWorksheet.UsedRange;
                        // The source used range is pasted starting at the top-left cell of the
                        // target's used range. When both start at A1, the contents line up cell
                        // for cell.
                        Range targetCells = targetWorksheet.UsedRange;

                        sourceCells.Copy(Type.Missing);
                        targetCells.PasteSpecial(XlPasteType.xlPasteAll, XlPasteSpecialOperation.xlPasteSpecialOperationNone, Type.Missing, Type.Missing);
                    }


                    // As in CopyValues, only RU gets its column widths for A to K copied from the
                    // source.
                    if (sourceWorksheet.Name.ToUpper() == "RU")
                    {
                        string[] columnsToCopy = { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K" };
                        foreach (string columnLetter in columnsToCopy)
                        {
                            (targetWorksheet.Columns[columnLetter] as Range).ColumnWidth = (sourceWorksheet.Columns[columnLetter] as Range).ColumnWidth;
                        }
                    }


                    // Each target sheet is activated and A1 is selected, or the merged block that
                    // contains it. A failed selection is ignored.
                    targetWorksheet.Activate();
                    Range range = targetWorksheet.Range["A1"];
                    try
                    {
                        range.MergeArea.Select();
                    }
                    catch (Exception)
                    {
                        //not needed to handle. we just try to select a merge area
                    }

                    //update source link if needed
                    UpdateLinkSourcesIfNeeded(sourceBook, targetBook);

                    if (worksheetPassword != "" || skip)
                    {
                        // The lock ranges listed for this sheet in SETTINGS, matched by upper-case
                        // name, go to Protect. For a sheet that is not listed, Find yields a
                        // default pair and Protect receives null.
                        targetWs.Protect(settings.rangesToLock.Find(r => r.Key.ToUpper() == sourceWorksheet.Name.ToUpper()).Value);
                    }


                    //report progress
                    current++;
                    // A sheet skipped by continue above never reaches this point, so the last
                    // report can end below countSource.
                    reportProgress(current, countSource);
                }

                //delete target worksheets that don't exist in source
                if (deleteWorksheetsNotInSource)
                {
                    // Target sheets missing from the source are deleted with alerts off. The sheet
                    // remembered as active may be among them, so the first sheet is activated
                    // instead.
                    foreach (Worksheet targetWorksheet in worksheetsTarget)
                    {
                        bool exists;
                        try
                        {
                            object sourceSheet = worksheetsSource[targetWorksheet.Name];
                            exists = true;
                        }
                        catch (Exception)
                        {
                            exists = false;
                        }

                        if (!exists)
                        {
                            targetWorksheet.Delete();
                        }
                    }

                    //source worksheet might have been removed because it doesn't exist in current
                    activeTargetSheet = (Worksheet)targetBook.Worksheets[1];
                }

                //scroll to first cell again (in case it is changed)
                activeTargetSheet.Activate();
            }


            /// <summary>
            /// A linear search of the whole list for a matching sheet index, row and column.
            /// CopyValues calls it for each constant cell, so the time grows with the number of
            /// constants times the number of formulas.
            /// </summary>
            protected bool IsFormulaCell(List<CellInfo> listCellsWithFormula, int worksheetIndex, int row, int column)
            {
                foreach (CellInfo cellWithFormula in listCellsWithFormula)
                {
                    if (cellWithFormula.WorksheetIndex == worksheetIndex && cellWithFormula.Row == row && cellWithFormula.Column == column)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Assigning ReferenceStyle its own value changes nothing, but the assignment throws
            /// while a cell is in edit mode. In that case Enter is sent with SendKeys.SendWait to
            /// commit the edit. Unlike HideShowNotRelevantData, this neither waits nor retries.
            /// </summary>
            protected void ExitEditMode()
            {
                bool sendEnter = false;
                try
                {
                    _objExcelApp.ReferenceStyle = _objExcelApp.ReferenceStyle;
                }
                catch
                {
                    sendEnter = true;
                }

                if (sendEnter)
                {
                    SendKeys.SendWait("{ENTER}");
                }
            }

            /// <summary>
            /// Walks up from the used range's row count until column holds a value, stopping at row
            /// 1. For example, 50 used rows with the last value in B42 give 42. An empty column
            /// name returns the count unchanged, and a column with no values gives 1.
            /// </summary>
            protected int GetWorksheetLastUsedRow(Worksheet worksheet, string column)
            {
                int row = worksheet.UsedRange.Rows.Count;
                if (!string.IsNullOrEmpty(column))
                {
                    while (worksheet.get_Range(string.Format("{0}{1}", column, row)).Value2 == null && row > 1)
                    {
                        row--;
                    }
                }
                return row;
            }
     
            /// <summary>
            /// Binary search for the last filled row of column between start and end, assuming the
            /// filled cells form one unbroken block from start. Example with A1 to A6 filled, start
            /// 1, end 10: A10 is empty, midpoint 5 and A6 are filled, so search 6 to 10. Midpoint 8
            /// is empty, so search 6 to 7. A7 is empty, midpoint 6 is filled and A7 empty, giving
            /// 6.
            /// </summary>
            protected int GetWorksheetLastUsedRowBinary(Worksheet worksheet, int start, int end, string column = "A")
            {
                // A crossed range returns end, which after a midpoint-1 step is the row just above
                // an empty midpoint. With start 1 and A1 empty, the result is 0.
                if (start>end || start < 0 || end < 0)
                {
                    return end;
                }
                if (worksheet.get_Range(string.Format("{0}{1}", column, end)).Value2 != null)
                {
                    return end;
                }
                else
                {
                    int midpoint = (start + end) / 2; 
                    if (worksheet.get_Range(string.Format("{0}{1}", column, midpoint)).Value2 == null)
                    {
                        return GetWorksheetLastUsedRowBinary(worksheet, start, midpoint-1, column);
                    }
                    else if (worksheet.get_Range(string.Format("{0}{1}", column, midpoint+1)).Value2 != null)
                    {
                        return GetWorksheetLastUsedRowBinary(worksheet, midpoint+1, end, column);
                    }
                    else
                    {
                        return midpoint;
                    }
                }
             
            }


            /// <summary>
            /// The same walk as GetWorksheetLastUsedRow, along a row. It goes from the used range's
            /// column count down to 1; for example, 12 used columns with the last value in column 9
            /// give 9.
            /// </summary>
            protected int GetWorksheetLastUsedColumn(Worksheet worksheet, int row)
            {
                int column = worksheet.UsedRange.Columns.Count;
                while ((worksheet.Cells[row, column] as Range).Value2 == null && column > 1)
                {
                    column--;
                }
                return column;
            }

            /// <summary>
            /// Returns defaults unless the sheet is named SETTINGS in any case. The address-line
            /// check is made once and passed to every GetSetting call, so all values are read with
            /// the same row shift.
            /// </summary>
            protected SettingsSheet GetSettings(Worksheet sheet)
            {
                SettingsSheet settings = new SettingsSheet("", "", "", false, false, false, "", "", "");

                if (sheet.Name.ToUpper() == "SETTINGS")
                {
                    //read settings based on which "version" the Settings worksheet is at

                    bool httpHeader = SettingsHaveHttpHeader(sheet);
                    bool loadDefinedName = GetSetting<bool>(sheet, ExcelHelper.SettingKey.LoadDefinedName, httpHeader);
                    bool downloadDefinedName = GetSetting<bool>(sheet, ExcelHelper.SettingKey.DownloadDefinedName, httpHeader);

                    // Named ranges are marked for deletion only when neither the load nor the
                    // download defined-name flag is true. Missing or unparsable flags count as
                    // false.
                    settings.delNamedRanges = !loadDefinedName && !downloadDefinedName;
                    settings.firstDataRow = GetSetting<string>(sheet, ExcelHelper.SettingKey.FirstDataRow, httpHeader);
                    settings.firstDataColumn = GetSetting<string>(sheet, ExcelHelper.SettingKey.FirstDataColumn, httpHeader);
                    settings.transpose = GetSetting<bool>(sheet, ExcelHelper.SettingKey.Transpose, httpHeader);
                    settings.palletColumn = GetSetting<string>(sheet, ExcelHelper.SettingKey.PalletCode, httpHeader);  
                    settings.checkRU = GetSetting<bool>(sheet, ExcelHelper.SettingKey.CheckRU, httpHeader);
                    settings.notDownloadNotUploadRow = GetSetting<string>(sheet, ExcelHelper.SettingKey.NotDownloadNotUpload, httpHeader);
                    settings.loadYesNoColumn = GetSetting<string>(sheet, ExcelHelper.SettingKey.LoadYN, httpHeader);

                    //convert ranges from string format to object
                    string ranges = GetSetting<string>(sheet, ExcelHelper.SettingKey.RangesToLock, httpHeader);
                    // Entries are separated by |, each sheet:address-address pairs separated by
                    // commas. Example: Pallets:A1-C3,E5-E9|RU:B2 gives PALLETS with two ranges; RU
                    // is dropped because B2 has no dash. An entry without a colon is ignored.
                    // Sheet keys are upper-cased, while addresses are kept as written, and text
                    // after a second colon or dash is ignored.
                    foreach (string worksheetRange in ranges.Split('|'))
                    {
                        if (worksheetRange.Contains(":"))
                        {
                            string[] parts = worksheetRange.Split(':');
                            if (parts.Length > 1)
                            {
                                List<WorksheetProtection.CellsRange> cellRanges = new List<WorksheetProtection.CellsRange>();
                                string[] cellRangeStrings = parts[1].Split(',');
                                foreach (string cellRangeString in cellRangeStrings)
                                {
                                    if (cellRangeString.Contains("-"))
                                    {
                                        string[] addrs = cellRangeString.Split('-');
                                        if (addrs.Length > 1)
                                        {
                                            cellRanges.Add(new WorksheetProtection.CellsRange(addrs[0], addrs[1]));
                                        }
                                    }
                                }

                                if (cellRanges.Count > 0)
                                {
                                    settings.rangesToLock.Add(new KeyValuePair<string, List<WorksheetProtection.CellsRange>>(parts[0].ToUpper(), cellRanges));
                                }
                            }
                        }
                    }
                    settings.relevantColumnsRows = GetSetting<string>(sheet, ExcelHelper.SettingKey.RelevantColumnsRows, httpHeader);

                    //multi sheet thing
                    string multiSheets = GetSetting<string>(sheet, ExcelHelper.SettingKey.Multisheet, httpHeader);

                    // An empty cell keeps the default list holding only PALLETS. Items are
                    // upper-cased but not trimmed, so PALLETS, RU gives " RU" with a leading
                    // space, which no sheet name equals.
                    if (!string.IsNullOrEmpty(multiSheets))
                    {                       
                        settings.multisheet = new List<string>(multiSheets.ToUpper().Split(','));                       
                    }

                }

                return settings;
            }

            /// <summary>
            /// Parsed SETTINGS values as GetSettings fills them. Row and column settings stay as
            /// the strings read from the cells, and callers parse them or pass them to Excel. As a
            /// struct, each copy still shares the same two lists with the original.
            /// </summary>
            protected struct SettingsSheet
            {
                public string firstDataRow;
                public string firstDataColumn;
                public string palletColumn;
                public bool delNamedRanges;
                public bool transpose;
                public bool checkRU;
                public string notDownloadNotUploadRow;
                public string loadYesNoColumn;
                public  List<KeyValuePair<string, List<WorksheetProtection.CellsRange>>> rangesToLock;
                public string relevantColumnsRows;
                public List<string> multisheet;

                public SettingsSheet(string firstDataRow, string firstDataColumn, string palletColumn, bool delNamedRanges, bool transpose, bool checkRU, string notDownloadNotUploadRow, string loadYesNoColumn, string relevantColumnsRows, List<KeyValuePair<string, List<WorksheetProtection.CellsRange>>> rangesToLock = null, List<string> multisheet = null)
                {
                    this.firstDataRow = firstDataRow;
                    this.firstDataColumn = firstDataColumn;
                    this.palletColumn = palletColumn;
                    this.delNamedRanges = delNamedRanges;
                    this.transpose = transpose;
                    this.checkRU = checkRU;
                    this.notDownloadNotUploadRow = notDownloadNotUploadRow;
                    this.loadYesNoColumn = loadYesNoColumn;
                    // multisheet falls back to a list holding only PALLETS and rangesToLock to an
                    // empty list, so callers use Contains and Find on them without null checks.
                    this.multisheet = multisheet ?? new List<string> { "PALLETS" };
                    this.rangesToLock = rangesToLock != null ? rangesToLock : new List<KeyValuePair<string, List<WorksheetProtection.CellsRange>>>();
                    this.relevantColumnsRows = relevantColumnsRows;
                }
            }

            /// <summary>
            /// Row numbers of settings in column C (ColValue, 3) of a SETTINGS sheet whose row 1
            /// holds the address line. Without that line, GetSetting and SetSetting subtract 4, so
            /// FirstDataRow is C13 or else C9. ColValue and ColHideNotRelevantData are column
            /// numbers; the latter is read at row RelevantColumnsRows, giving D37 or D33.
            /// KnowledgeBaseUrl is row 1, whose column C is inspected by SettingsHaveHttpHeader.
            /// </summary>
            protected enum SettingKey
            {
                KnowledgeBaseUrl = 1,
                LoadYN = 5,
                PalletCode = 6,
                FirstDataColumn = 9,
                FirstDataRow = 13,
                Transpose = 16,
                Multisheet = 19,
                LoadDefinedName = 21,
                DownloadDefinedName = 22,
                NotDownloadNotUpload = 23,               
                CheckRU = 32,
                RangesToLock = 36,
                RelevantColumnsRows = 37,

                ColValue = 3,
                ColHideNotRelevantData = 4
            }

        /// <summary>
        /// Reads the cell for key and converts it to T. A string comes back as the cell text, or as
        /// an empty string for an empty cell. A bool parses true or false in any case, and anything
        /// else gives false. Any other T goes through the string branch and its cast to T.
        /// httpHeader lets a caller skip repeating the address-line check.
        /// </summary>
        protected T GetSetting<T>(Worksheet sheet, ExcelHelper.SettingKey key, bool? httpHeader = null)
        {
            int expectedRow = (int)key;
            int expectedColumn = (int)ExcelHelper.SettingKey.ColValue;
            if (key == ExcelHelper.SettingKey.ColHideNotRelevantData)
            {
                expectedRow = (int)ExcelHelper.SettingKey.RelevantColumnsRows;
                expectedColumn = (int)key;
            }

            if (!(httpHeader ?? SettingsHaveHttpHeader(sheet)))
            {
                expectedRow -= 4;
            }

            //find setting
            Range value = sheet.Cells[expectedRow, expectedColumn] as Range;

            if (value != null && value.Value2 != null)
            {
                switch (Type.GetTypeCode(typeof(T)))
                {
                    case TypeCode.String:
                    default:
                    {
                        // A number cell arrives as a double, so 13 comes back as the text 13,
                        // which the callers' Int32.TryParse then accepts.
                        return value.Value2.ToString() == null ? (T)(object)"" : (T)(object)value.Value2.ToString();
                    }

                    case TypeCode.Boolean:
                    {
                        bool val = false;
                        // An Excel boolean cell arrives as a bool whose text is True or False,
                        // which TryParse accepts as well.
                        bool.TryParse(value.Value2.ToString(), out val);
                        return (T)(object)val;
                    }
                }
            }

            //we didn't find setting. return default value
            if (Type.GetTypeCode(typeof(T)) == TypeCode.String)
            {
                return (T)(object)"";
            }
            // For bool and other value types, an empty cell yields default(T), for example false.
            return default(T);
        }

        /// <summary>
        /// Writes to the same cell that GetSetting reads for the same key, with the same 4-row
        /// shift when the address line is missing. Types other than string and bool are not
        /// written at all.
        /// </summary>
        protected void SetSetting<T>(Worksheet sheet, ExcelHelper.SettingKey key, T value)
        {
            int expectedRow = (int)key;
            int expectedColumn = (int)ExcelHelper.SettingKey.ColValue;
            if (key == ExcelHelper.SettingKey.ColHideNotRelevantData)
            {
                expectedRow = (int)ExcelHelper.SettingKey.RelevantColumnsRows;
                expectedColumn = (int)key;
            }

            if (!SettingsHaveHttpHeader(sheet))
            {
                expectedRow -= 4;
            }

            //find setting
            Range cell = sheet.Cells[expectedRow, expectedColumn] as Range;

            switch (Type.GetTypeCode(typeof(T)))
            {
                case TypeCode.String:
                    {
                        cell.Value2 = value.ToString();
                        break;
                    }

                case TypeCode.Boolean:
                    {
                        // Booleans are stored as lower-case true or false, text that GetSetting's
                        // TryParse reads back.
                        cell.Value2 = value.ToString().ToLower();
                        break;
                    }
            }
        }

        /// <summary>
        /// Decides the SETTINGS layout. The result is true when B1 and C1 are both non-empty and
        /// either B1 reads address in any case, or C1 contains http, www or a dot. So B1 Address
        /// with a web address in C1 gives true, and setting rows are read as numbered in
        /// SettingKey; an empty B1 gives false, and every setting row moves up by 4.
        /// </summary>
        protected bool SettingsHaveHttpHeader(Worksheet sheet)
        {
            Range cellContainingHttpHeader = sheet.Cells[1, 3] as Range;
            Range cellContainingHttpDescription = sheet.Cells[1, 2] as Range;

            return 
                cellContainingHttpHeader != null 
                &&
                cellContainingHttpDescription != null
                && 
                cellContainingHttpHeader.Value2 != null 
                && 
                cellContainingHttpDescription.Value2 != null
                &&
                (cellContainingHttpDescription.Value2.ToString().Trim().ToLower() == "address"
                 ||
                 cellContainingHttpHeader.Value2.ToString().Trim().Contains("http")
                 ||
                 cellContainingHttpHeader.Value2.ToString().Trim().Contains("www")
                 ||
                 cellContainingHttpHeader.Value2.ToString().Trim().Contains("."));
        }

        #endregion
    }
}
