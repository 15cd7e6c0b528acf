/*
 * Before each test, a fresh code is uploaded twice to the shared server: first "old" and 2, then
 * "new" and an empty cell. That leaves unit B1_1 with one earlier version and B1_2 still at 2 with
 * none. The tests select cells on PALLETS, turn them into unit id and sheet value pairs with
 * GetUnitIdsFromSelection, and run CellInfo or UnitHistory through the Session. Other tests check
 * the CellInfoData conversion and the picture grid controls without the server, and one opens
 * FormCellInfo to read the colours it paints.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElveRel.Code.Common_Layer;
using ElveRel.Code.UI_Layer.Controls;
using ElveRel.Code.UI_Layer.Data;
using ElveRel.Code.WebService_Layer;
using ElveRel.Forms;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElveRel.Tests
{
    /// <summary>
    /// CELL INFO on the units of a selection, after two VALUES UPLOADs gave them a history.
    /// </summary>
    public class CellInfoTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture _server;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test uploads its own random code and
        /// no two tests share units on the server.
        /// </summary>
        private readonly string _code = "C" + Guid.NewGuid().ToString("N").Substring(0, 6);
        private readonly Session _session;

        public CellInfoTests(ServerFixture server)
        {
            _server = server;
            Session first = new Session(Books.Create(new[] { _code }, new object[,] { { "old", 2 } }));
            Assert.True(first.Run(CurrentTaskType.PalletLoader, first.FileArgs(server.Config())).Succeeded);
            // After this upload B1_2 still reads "2" with no history, as the tests below expect,
            // so an empty cell does not replace the stored value.
            _session = new Session(Books.Create(new[] { _code }, new object[,] { { "new", null } }));
            Assert.True(_session.Run(CurrentTaskType.PalletLoader, _session.FileArgs(server.Config())).Succeeded);
        }

        private Excel.Worksheet Pallets => (Excel.Worksheet)_session.Book.Worksheets["PALLETS"];

        /// <summary>
        /// Selects the address on PALLETS and returns the add-in's reading of it: pairs of unit id
        /// and sheet value, or null.
        /// </summary>
        private List<KeyValuePair<string, string>> Select(string address)
        {
            Pallets.get_Range(address).Select();
            return _session.Excel.GetUnitIdsFromSelection();
        }

        [Fact]
        public void CellInfo_GivesARowPerUnitWithItsOwner()
        {
            // C5:D5 are the two value cells of the only pallet, that is units B1_1 and B1_2.
            CellInfoArgs args = new CellInfoArgs { Config = _server.Config(), Units = Select("C5:D5") };

            CellInfoResult result = (CellInfoResult)_session.Run(CurrentTaskType.CellInfo, args);
            // Rows are sorted by Id, so the asserts do not depend on the order the server returns.
            CellInfoRow[] rows = ((CellInfoData)result.Data.Items).Items.OrderBy(r => r.Id).ToArray();

            Assert.Equal(new[] { _code + "B1_1", _code + "B1_2" }, rows.Select(r => r.Id));
            Assert.Equal(new[] { "new", "2" }, rows.Select(r => r.Value));
            Assert.Equal(new[] { true, false }, rows.Select(r => r.HasHistory));
            // The owner arrives as Modified_by and is matched in the result's Users, whose entry
            // has a non-empty image.
            Assert.Equal("mario", rows[0].Modified_by);
            Assert.NotEmpty(result.Users.Single(u => u.Nome == "mario").Image);
        }

        [Fact]
        public void History_ListsTheEarlierVersions()
        {
            UnitHistoryResult result = (UnitHistoryResult)_session.Run(CurrentTaskType.UnitHistory,
                new UnitHistoryArgs { Config = _server.Config(), UnitId = _code + "B1_1" });

            // Only the earlier version "old" is listed, not the current "new".
            Assert.Equal(new[] { "old" }, ((CellInfoData)result.Data.Items).Items.Select(r => r.Value));
        }

        [Fact]
        public void UnitIds_AreNullWithoutCodeColumnOrForACellWithoutCode()
        {
            // D5 was left empty by the second upload, so its pair has the unit id and a null
            // value.
            Assert.Equal(new KeyValuePair<string, string>(_code + "B1_2", null), Select("D5").Single());
            // C9 lies below the data; a selection with no code gives null, not an empty list.
            Assert.Null(Select("C9"));

            ((Excel.Range)((Excel.Worksheet)_session.Book.Worksheets["SETTINGS"]).Cells[10, 3]).Value2 = null;
            // With SETTINGS C10 blanked the selection gives null, and it still does once C6 is
            // blanked too.
            Assert.Null(Select("C5"));
            ((Excel.Range)((Excel.Worksheet)_session.Book.Worksheets["SETTINGS"]).Cells[6, 3]).Value2 = null;
            Assert.Null(Select("C5"));
        }

        [Fact]
        public void UnitIds_ComeFromTheSettingsWithoutTheAddressLine()
        {
            // Without the address line D5 still maps to B1_2, and the number 2 is read as the text
            // "2".
            Session session = new Session(Books.Create(new[] { _code }, new object[,] { { 1, 2 } }, addressLine: false));
            ((Excel.Worksheet)session.Book.Worksheets["PALLETS"]).get_Range("D5").Select();

            Assert.Equal(new KeyValuePair<string, string>(_code + "B1_2", "2"), session.Excel.GetUnitIdsFromSelection().Single());
        }

        [Fact]
        public void Owner_WithoutAnImageIsShownAndAnImageCanBeCleared()
        {
            // A user built without an image gives an empty Image rather than failing.
            Assert.Empty(new Utente { Nome = "nobody" }.Image);

            DataGridViewTextAndPictureColumn column = new DataGridViewTextAndPictureColumn { Image = new Bitmap(16, 16) };
            using (CustomDataGridView grid = new CustomDataGridView())
            {
                grid.Columns.Add(column);
                grid.Rows.Add("mario");
                DataGridViewTextAndPictureCell cell = (DataGridViewTextAndPictureCell)grid.Rows[0].Cells[0];
                cell.Image = new Bitmap(16, 16);

                // Clearing the cell's image and then the column's must not throw, and the cell
                // then reports no image.
                cell.Image = null;
                column.Image = null;

                Assert.Null(cell.Image);
            }
        }

        [Fact]
        public void Rows_TolerateMissingLevelsOfTheText()
        {
            // There are three shapes: no NaturaOI at all, components that are null or empty, and a
            // full path to "x" followed by a null element.
            List<RiferimentoOI> items = new List<RiferimentoOI>
            {
                new RiferimentoOI { Id = "a" },
                new RiferimentoOI { Id = "b", NaturaOI = new NaturaOI { Flusso = new Flusso { Componente = new List<Componente> { null, new Componente() } } } },
                new RiferimentoOI { Id = "c", StoricoCount = 2, NaturaOI = new NaturaOI { Flusso = new Flusso { Componente = new List<Componente>
                {
                    new Componente { BloccoTesto = new BloccoTesto { Paragrafo = new List<Paragrafo> { new Paragrafo { Elemento = new List<Elemento> { new Elemento { Contenuto = "x" }, null } } } } }
                } } } }
            };

            // The explicit conversion builds one row per item.
            CellInfoRow[] rows = ((CellInfoData)items).Items;

            // A missing level leaves Value null, hence the ?? "".
            Assert.Equal(new[] { "", "", "x" }, rows.Select(r => r.Value ?? ""));
            // Only the item with StoricoCount 2 reports a history.
            Assert.Equal(new[] { false, false, true }, rows.Select(r => r.HasHistory));
            // A null list converts to empty Items, not to null.
            Assert.Empty(((CellInfoData)(List<RiferimentoOI>)null).Items);
        }

        [Fact]
        public void Form_MarksAValueThatDiffersFromTheSheet()
        {
            List<KeyValuePair<string, string>> units = Select("C5:D5");
            // The second unit's sheet value no longer matches the "2" stored on the server.
            units[1] = new KeyValuePair<string, string>(units[1].Key, "changed in the sheet");
            CellInfoArgs args = new CellInfoArgs { Config = _server.Config(), Units = units };
            Dictionary<string, Color> colors = new Dictionary<string, Color>();
            int ticks = 0;
            using (FormCellInfo form = new FormCellInfo(CurrentTaskType.CellInfo, args, _session.Jobs))
            using (new DialogAnswers(f =>
            {
                DataGridView grid = f.Controls.Find("dgvCellInfo", true).OfType<DataGridView>().FirstOrDefault();
                // The rows are marked while they paint, so the first tick only lets them paint.
                if (grid == null || grid.Rows.Count == 0 || ticks++ == 0)
                    return null;
                foreach (DataGridViewRow row in grid.Rows)
                    colors[(string)row.Cells[0].Value] = row.Cells.Cast<DataGridViewCell>().Single(c => c.OwningColumn.HeaderText == "Value").Style.BackColor;
                return DialogResult.OK;
            }))
            {
                form.ShowDialog();
            }

            // The unchanged unit keeps the default colour; the one that differs from the sheet is
            // OrangeRed.
            Assert.Equal(Color.Empty, colors[_code + "B1_1"]);
            Assert.Equal(Color.OrangeRed, colors[_code + "B1_2"]);
        }
    }
}
