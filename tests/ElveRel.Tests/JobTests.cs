/*
 * Runs the pallet, hierarchy and unit-refiner tasks end to end against the service process that
 * ServerFixture starts, each on a workbook written by Books.Create and opened by a Session.
 * Session.Run starts one job on the Session's JobWrapper and blocks until its Completed event.
 * Every assertion therefore reads a finished result, the job log, the workbook, a saved file or
 * the service's stored data. Upload is the setup step that stores values before a download test
 * reads them back. Each test gets a new class instance with its own random code prefix, so data
 * other tests leave on the shared service never matches its codes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ClosedXML.Excel;
using ElveRel.Code.Common_Layer;
using ElveRel.Code.Core_Layer;
using ElveRel.Code.WebService_Layer;
using ElveRel.Forms;
using Xunit;

namespace ElveRel.Tests
{
    /// <summary>
    /// The file tasks through JobWrapper, ExcelHelper and the service stand-in.
    /// </summary>
    public class JobTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// Shared by every test of the class. Its Config method builds a new settings object on
        /// each call, so a test can change one without affecting the others.
        /// </summary>
        private readonly ServerFixture _server;
        // Codes of their own keep the tests apart on the one service.
        private readonly string _code = "T" + Guid.NewGuid().ToString("N").Substring(0, 6);

        public JobTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Stores values under the given codes through a pallet-loader run and fails the test at
        /// once if that run does not succeed, so a later download never reads missing data.
        /// </summary>
        private void Upload(object[,] values, params string[] codes)
        {
            Session session = new Session(Books.Create(codes, values));
            Assert.True(session.Run(CurrentTaskType.PalletLoader, session.FileArgs(_server.Config())).Succeeded);
        }

        /// <summary>
        /// Asks the service for one unit id and returns the text of the first element of the first
        /// paragraph of its first component. Returns null when the service gives back no item;
        /// SingleOrDefault throws if it gives back more than one.
        /// </summary>
        private string StoredValue(string unitId)
        {
            RiferimentoOI item = new ZalranexService(_server.Config()).GetMetadata(new[] { unitId }).Items.SingleOrDefault();
            return item?.NaturaOI.Flusso.Componente[0].BloccoTesto.Paragrafo[0].Elemento[0].Contenuto;
        }

        [Fact]
        public void ValuesUpload_StoresThePalletValues()
        {
            // Books.Create puts column C under batch B1 unit 1 and column D under B1 unit 2, so 7
            // and "abc" are expected under the code followed by B1_1 and B1_2.
            Session session = new Session(Books.Create(new[] { _code }, new object[,] { { 7, "abc" } }));

            FileUploadResult result = (FileUploadResult)session.Run(CurrentTaskType.PalletLoader, session.FileArgs(_server.Config()));

            Assert.True(result.Succeeded);
            Assert.False(result.HasProblematicEkbCodes);
            Assert.Equal("7", StoredValue(_code + "B1_1"));
            Assert.Equal("abc", StoredValue(_code + "B1_2"));
            Assert.NotEmpty(session.Jobs.Log);
            // The upload also leaves a temporary copy of the file, whose path the result reports.
            Assert.True(File.Exists(result.TempFilePath));
        }

        [Fact]
        public void ValuesUpload_RowWithValuesAndNoCode_IsProblematic()
        {
            // The second row has the value 2 but an empty code; the run is expected to succeed
            // anyway and only flag that row.
            Session session = new Session(Books.Create(new[] { _code, "" }, new object[,] { { 1 }, { 2 } }));

            BaseResult result = session.Run(CurrentTaskType.PalletLoader, session.FileArgs(_server.Config()));

            Assert.True(result.Succeeded);
            Assert.True(result.HasProblematicEkbCodes);
            Assert.Contains(session.Jobs.Log, m => m.StartsWith("Problematic code"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ValuesDownload_FillsAnotherWorkbook(bool cellByCell)
        {
            // Stores 1,2 under code A and 3,4 under code B, then builds a target with the same
            // codes and no values.
            Upload(new object[,] { { 1, 2 }, { 3, 4 } }, _code + "A", _code + "B");
            string target = Books.Create(new[] { _code + "A", _code + "B" }, new object[2, 2]);
            using (XLWorkbook book = new XLWorkbook(target))
            {
                // D6 is the cell that would receive code B's second value, 4.
                book.Worksheet("PALLETS").Cell(6, 4).FormulaA1 = "=1+1";
                book.Save();
            }
            Session session = new Session(target);
            Config config = _server.Config();
            // Each copy mode is run once, by the two InlineData cases.
            config.CopyCellByCell = cellByCell;

            BaseResult result = session.Run(CurrentTaskType.PalletFiller, session.FileArgs(config));

            Assert.True(result.Succeeded);
            // Value2 of the open book yields doubles, so the stored integers compare as 1d, 2d and
            // 3d. D6 is left out because in cell-by-cell mode its formula stays.
            Assert.Equal(1d, session.Cell("PALLETS", 5, 3));
            Assert.Equal(2d, session.Cell("PALLETS", 5, 4));
            Assert.Equal(3d, session.Cell("PALLETS", 6, 3));
            // Reading the file from disk checks that the filled book was also saved.
            Assert.Equal(1d, Convert.ToDouble(Books.Value(target, "PALLETS", 5, 3)));
            if (cellByCell)
            {
                // A formula of the target is its own; the copy cell by cell leaves it.
                using (XLWorkbook book = new XLWorkbook(target))
                {
                    Assert.True(book.Worksheet("PALLETS").Cell(6, 4).HasFormula);
                }
            }
        }

        [Fact]
        public void HierarchyUpload_StoresTheCodeColumnAsARoot()
        {
            // Three codes and no values, so only the hierarchy read from the code column matters
            // here.
            Session session = new Session(Books.Create(new[] { _code, _code + "1", _code + "2" }, new object[3, 1]));

            BaseResult result = session.Run(CurrentTaskType.HierarchyLoad, session.FileArgs(_server.Config()));

            Assert.True(result.Succeeded);
            Assert.Contains(new ZalranexService(_server.Config()).GetHierarchyRoots().Roots.Root, r => r.Codice == _code);
        }

        [Fact]
        public void UnitRefinerUpload_StoresAProducedFileOfTheUser()
        {
            // Items can be null when the user has no produced files yet, hence the zero. Tests run
            // one at a time, so the count grows by this upload alone.
            int before = new ZalranexService(_server.Config()).GetProducedFiles().Items?.Count ?? 0;
            Session session = new Session(Books.Create(new[] { _code }, new object[,] { { 1 } }));

            BaseResult result = session.Run(CurrentTaskType.UnitRefinerUpload, session.FileArgs(_server.Config()));

            Assert.True(result.Succeeded);
            Assert.Equal(before + 1, new ZalranexService(_server.Config()).GetProducedFiles().Items.Count);
        }

        [Fact]
        public void Abort_CompletesTheJobAsAborted()
        {
            // Only the first of the 400 rows holds a value.
            string[] codes = Enumerable.Range(1, 400).Select(i => _code + i).ToArray();
            object[,] values = new object[400, 1];
            values[0, 0] = 5;
            Session session = new Session(Books.Create(codes, values));

            BaseResult result = session.Run(CurrentTaskType.PalletLoader, session.FileArgs(_server.Config()), jobs =>
            {
                // Runs on the test thread after StartUpload. It waits up to 20 seconds for
                // background mode to become available, then aborts whether or not that wait timed
                // out.
                SpinWait.SpinUntil(() => jobs.IsBackgroundModeAvailable, 20000);
                jobs.AbortUpload();
            });

            Assert.True(result.Aborted);
            Assert.False(result.Succeeded);
            // After an abort the wrapper is expected to be free for another job.
            Assert.False(session.Jobs.IsBusy);
        }

        [Fact]
        public void Timeout_EndsTheJobAsAbortedByTimeout()
        {
            Session session = new Session(Books.Create(Enumerable.Range(1, 400).Select(i => _code + i).ToArray(), new object[400, 1]));
            Config config = _server.Config();
            // An interval of 0 makes the time limit expire at once. The job must then end as timed
            // out rather than as aborted by the user, so Aborted stays false.
            config.AbortAfterInterval = 0;

            FileUploadResult result = (FileUploadResult)session.Run(CurrentTaskType.PalletLoader, session.FileArgs(config));

            Assert.True(result.AbortedByTimeout);
            Assert.False(result.Succeeded);
            Assert.False(result.Aborted);
        }

        [Fact]
        public void WrongPassword_FailsWithTheServiceError()
        {
            Session session = new Session(Books.Create(new[] { _code }, new object[,] { { 1 } }));

            // The service rejects this password. Its own message is expected in the job log, and
            // the run ends as failed, not aborted.
            BaseResult result = session.Run(CurrentTaskType.PalletFiller, session.FileArgs(_server.Config("mario", "wrong")));

            Assert.False(result.Succeeded);
            Assert.False(result.Aborted);
            Assert.Contains(session.Jobs.Log, m => m.Contains("Invalid user name or password"));
        }

        [Fact]
        public void Background_AcceptedOfferLetsTheJobGoOnBehindTheBackgroundWindow()
        {
            string[] codes = Enumerable.Range(1, 400).Select(i => _code + i).ToArray();
            object[,] values = new object[400, 1];
            // Only the last row holds a value, stored under the code ending in 400 followed by
            // B1_1.
            values[399, 0] = 6;
            Session session = new Session(Books.Create(codes, values));
            PluginController controller = new PluginController();
            controller.OnInitialize(session.App);
            Config config = _server.Config();
            // 0 makes the background offer come at once; SaveConfig hands this config to the
            // controller.
            config.SwitchToBackgroundInterval = 0;
            controller.Data.SaveConfig(config);
            BaseResult result = null;
            controller.Data.JobWrapper.Completed += (t, r) => result = r;

            // The background window is owned by Excel's, as the host gives it.
            using (Form excelWindow = new Form())
            using (DialogAnswers answers = new DialogAnswers(f => f is FormUpload ? (DialogResult?)null : DialogResult.OK))
            {
                session.App.Hwnd = excelWindow.Handle.ToInt32();
                controller.StartUpload(CurrentTaskType.PalletLoader);
                // Exactly one open upload window must be non-modal, meaning the job went on behind
                // it instead of blocking.
                Assert.Single(Application.OpenForms.OfType<FormUpload>(), f => !f.Modal);
                // The job's events reach the controller through this thread's message loop.
                Assert.True(SpinWait.SpinUntil(() => { Application.DoEvents(); return result != null; }, 30000));

                // The only dialog answered must be a FormConfirm; each Seen entry is the type
                // name, a colon, then the caption.
                Assert.Equal(new[] { nameof(FormConfirm) }, answers.Seen.Select(s => s.Split(':')[0]));
            }
            Assert.True(result.Succeeded);
            Assert.False(result.Aborted);
            Assert.Equal("6", StoredValue(_code + "400B1_1"));
            // The upload window is expected to close once the job completes.
            Assert.Empty(Application.OpenForms.OfType<FormUpload>());
        }

        [Fact]
        public void Background_CopiesIntoTheChosenFile()
        {
            Upload(new object[,] { { 9 } }, _code);
            // Only the first row carries the uploaded code; the other 199 rows get the code
            // followed by x and a number.
            string target = Books.Create(Enumerable.Range(0, 200).Select(i => _code + (i == 0 ? "" : "x" + i)).ToArray(), new object[200, 1]);
            // The chosen output sits in the same folder as the target, under another name.
            string output = Path.Combine(Path.GetDirectoryName(target), "book (2).xlsx");
            Session session = new Session(target);
            Config config = _server.Config();
            config.SwitchToBackgroundInterval = 0;
            // When the background interval, set to 0, expires, the handler switches the job to
            // background with the output path, as a user choosing a file would.
            session.Jobs.BackgroundIntervalExpired += (s, e) => session.Jobs.SwitchToBackground(output);

            FileUploadResult result = (FileUploadResult)session.Run(CurrentTaskType.PalletFiller, session.FileArgs(config));

            Assert.True(result.Succeeded);
            Assert.Equal(output, result.OutputFilePath);
            Assert.Equal(9d, Convert.ToDouble(Books.Value(output, "PALLETS", 5, 3)));
            // The value went only to the chosen file, and the open book's C5 stays empty.
            Assert.Null(session.Cell("PALLETS", 5, 3));
        }
    }
}
