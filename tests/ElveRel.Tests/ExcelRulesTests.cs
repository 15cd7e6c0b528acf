/*
 * These tests check the rules shared by every task without a server. A small ExcelHelper subclass
 * flattens what GetSettings reads from the SETTINGS sheet into one string. WorksheetProtection is
 * tried with wrong, right and missing passwords. LocalizationManager switches and restores the
 * thread culture.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using ElveRel.Code.Common_Layer;
using ElveRel.Code.Excel_Layer;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElveRel.Tests
{
    /// <summary>
    /// The rules under every task: the SETTINGS sheet, worksheet protection and the thread
    /// language that Excel's object model wants.
    /// </summary>
    public class ExcelRulesTests
    {
        /// <summary>
        /// Flattens every SettingsSheet field into one string joined by semicolons, so one assert
        /// covers them all.
        /// </summary>
        private class Helper : ExcelHelper
        {
            public Helper(Excel.Application app) : base(app, new LocalizationManager())
            {
            }

            public string Describe(Excel.Worksheet sheet)
            {
                SettingsSheet s = GetSettings(sheet);
                // Each lock entry becomes SHEET:start-end,start-end, and entries are joined by
                // "|".
                string locks = string.Join("|", s.rangesToLock.Select(r => r.Key + ":" + string.Join(",", r.Value.Select(c => c.start + "-" + c.end))));
                return string.Join(";", s.palletColumn, s.firstDataColumn, s.firstDataRow, s.transpose, s.relevantColumnsRows, string.Join(",", s.multisheet), locks);
            }
        }

        private static Excel.Worksheet Settings(Session session) => (Excel.Worksheet)session.Book.Worksheets["SETTINGS"];

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Settings_AreReadFromTheSameCellsWithOrWithoutTheAddressLine(bool addressLine)
        {
            Session session = new Session(Books.Create(new[] { "P1" }, new object[,] { { 1 } }, addressLine));
            // Without the address line the settings sit four rows higher, so rows 19 and 36 become
            // 15 and 32.
            int shift = addressLine ? 0 : 4;
            ((Excel.Range)Settings(session).Cells[19 - shift, 3]).Value2 = "pallets,other";
            ((Excel.Range)Settings(session).Cells[36 - shift, 3]).Value2 = "pallets:A1-B2,C3-D4|RU:nodash|X";

            string described = new Helper(session.App).Describe(Settings(session));

            // The values read are: pallet column A, first data column C, first data row 5, not
            // transposed, and 4. Sheet names are upper-cased, and in the lock text only
            // "pallets:A1-B2,C3-D4" survives: "RU:nodash" has no range with a dash and "X" has no
            // colon.
            Assert.Equal("A;C;5;False;4;PALLETS,OTHER;PALLETS:A1-B2,C3-D4", described);
        }

        [Fact]
        public void Protection_RefusesAWrongPasswordAndKeepsTheRightOne()
        {
            Session session = new Session(Books.Create(new[] { "P1" }, new object[,] { { 1 } }));
            Excel.Worksheet pallets = (Excel.Worksheet)session.Book.Worksheets["PALLETS"];
            pallets.Protect("right");

            // A wrong password makes Unprotect throw, with the message checked below.
            Exception wrong = Assert.ThrowsAny<Exception>(() => new WorksheetProtection("wrong", pallets).Unprotect());
            WorksheetProtection protection = new WorksheetProtection("right", pallets);
            protection.Unprotect();
            bool unprotected = !pallets.ProtectContents;
            protection.Protect();

            Assert.Equal("Wrong worksheet password, check the add-on settings.", wrong.Message);
            Assert.True(unprotected);
            Assert.True(pallets.ProtectContents);
            // SETTINGS, not yet protected by this test, reports WasPasswordProtected false.
            Assert.False(new WorksheetProtection("", Settings(session)).WasPasswordProtected);

            // A sheet protected without a password gets its protection back too.
            Settings(session).Protect();
            WorksheetProtection noPassword = new WorksheetProtection("right", Settings(session));
            // Unprotect with "right" still works on a sheet protected without a password, the edit
            // then succeeds, and Protect restores the protection.
            noPassword.Unprotect();
            ((Excel.Range)Settings(session).Cells[40, 3]).Value2 = "edited";
            noPassword.Protect();
            Assert.True(Settings(session).ProtectContents);
        }

        [Fact]
        public void ThreadLanguage_SwitchesNestAndRestorePerThread()
        {
            LocalizationManager manager = new LocalizationManager();
            // it-IT is the caller's own culture, which must come back at the end.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("it-IT");

            // Two nested switches need two restores: the first restore leaves the switched
            // language en-US, and the second gives back it-IT.
            manager.SwitchThreadLanguage();
            manager.SwitchThreadLanguage();
            string other = null;
            // A restore on another thread, with no switch of its own, leaves that thread at de-DE,
            // so saved cultures are kept per thread.
            Thread thread = new Thread(() =>
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                manager.RestoreThreadLanguage();
                other = Thread.CurrentThread.CurrentCulture.Name;
            });
            thread.Start();
            thread.Join();
            manager.RestoreThreadLanguage();
            string inner = Thread.CurrentThread.CurrentCulture.Name;
            manager.RestoreThreadLanguage();

            Assert.Equal("de-DE", other);
            Assert.Equal("en-US", inner);
            Assert.Equal("it-IT", Thread.CurrentThread.CurrentCulture.Name);
        }
    }
}
