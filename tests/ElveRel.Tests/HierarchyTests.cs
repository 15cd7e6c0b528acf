/*
 * Before each test, a workbook with a random root and two child codes is uploaded to the shared
 * server, first its values and then its hierarchy. That workbook carries an extra empty NOTES
 * sheet. The tests then list the roots, fill codes into a sheet, or rebuild the root workbook in a
 * new Session, reading the result back with Session.Cell.
 */
using System;
using System.Linq;
using ClosedXML.Excel;
using ElveRel.Code.Common_Layer;
using ElveRel.Code.WebService_Layer;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElveRel.Tests
{
    /// <summary>
    /// CODES DOWNLOAD and HIERARCHY DOWNLOAD after a HIERARCHY UPLOAD of a root and its children.
    /// </summary>
    public class HierarchyTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture _server;
        /// <summary>
        /// A random root for each test instance keeps the hierarchies of different tests apart on
        /// the server.
        /// </summary>
        private readonly string _root = "H" + Guid.NewGuid().ToString("N").Substring(0, 6);

        public HierarchyTests(ServerFixture server)
        {
            _server = server;
            string[] codes = { _root, _root + "a", _root + "b" };
            // The root and its children get the values 1, 2 and 3.
            string path = Books.Create(codes, new object[,] { { 1 }, { 2 }, { 3 } });
            // An empty sheet: it has no cells for a copy cell by cell.
            using (XLWorkbook book = new XLWorkbook(path))
            {
                // ClosedXML adds NOTES as the second sheet before Excel opens the file; the export
                // must bring that empty sheet back as well.
                book.Worksheets.Add("NOTES", 2);
                book.Save();
            }
            Session source = new Session(path);
            Assert.True(source.Run(CurrentTaskType.PalletLoader, source.FileArgs(server.Config())).Succeeded);
            // The values are uploaded before the hierarchy.
            Assert.True(source.Run(CurrentTaskType.HierarchyLoad, source.FileArgs(server.Config())).Succeeded);
        }

        [Fact]
        public void RootsAreListedForTheInputForm()
        {
            Session session = new Session();

            // With plain BaseArgs and no file, HierarchyFiller returns the list of roots instead
            // of filling a sheet.
            HierarchyRootsResult result = (HierarchyRootsResult)session.Run(CurrentTaskType.HierarchyFiller, new BaseArgs { Config = _server.Config() });

            Assert.True(result.Succeeded);
            Assert.Contains(result.Data.Roots.Root, r => r.Codice == _root);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CodesDownload_FillsTheRootCodesWithOrWithoutValues(bool includeValues)
        {
            // The code "old" and value 8 must be replaced by the three hierarchy codes in rows 5
            // to 7.
            Session session = new Session(Books.Create(new[] { "old" }, new object[,] { { 8 } }));

            BaseResult result = session.Run(CurrentTaskType.HierarchyFiller, session.FileArgs(_server.Config(), _root, includeValues));

            Assert.True(result.Succeeded);
            Assert.Equal(new object[] { _root, _root + "a", _root + "b" }, Enumerable.Range(5, 3).Select(r => session.Cell("PALLETS", r, 1)));
            // C7 gets the third code's value 3 only when values are included; otherwise it stays
            // empty.
            Assert.Equal(includeValues ? (object)3d : null, session.Cell("PALLETS", 7, 3));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void HierarchyDownload_OnANewWorkbook_BringsTheRootWorkbookInPlaceOfItsSheets(bool cellByCell)
        {
            Session session = new Session();
            Config config = _server.Config();
            config.CopyCellByCell = cellByCell;

            // Both copy modes must rebuild the root workbook the same way: three sheets in order,
            // codes in column A and values in C.
            BaseResult result = session.Run(CurrentTaskType.HierarchyExport, session.FileArgs(config, _root, true));

            Assert.True(result.Succeeded);
            string[] sheets = session.Book.Worksheets.Cast<Excel.Worksheet>().Select(s => s.Name).ToArray();
            Assert.Equal(new[] { "PALLETS", "NOTES", "SETTINGS" }, sheets);
            Assert.Equal(_root + "b", session.Cell("PALLETS", 7, 1));
            Assert.Equal(2d, session.Cell("PALLETS", 6, 3));
        }
    }
}
