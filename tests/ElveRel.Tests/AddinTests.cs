/*
 * These tests drive the add-in through the same entry points Excel uses. Connect builds a
 * PluginModule and calls OnConnection in startup mode, and the ribbon callbacks are then called
 * with a Control that carries only an id. Other tests build a PluginController straight away with
 * OnInitialize, change its Config through SaveConfig, and check Settings.Default, Logger or the
 * PALLETS sheet afterwards. Workbooks come from Books.Create and are opened in a Session. The
 * shutdown test also needs a ServerFixture, so that a real upload job is running when the host
 * closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ElveRel.Code.Common_Layer;
using ElveRel.Code.Core_Layer;
using ElveRel.Code.WebService_Layer;
using ElveRel.Forms;
using ElveRel.Properties;
using Extensibility;
using Microsoft.Office.Core;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace ElveRel.Tests
{
    /// <summary>
    /// The add-in as Excel drives it: connection, ribbon callbacks, settings, the not-relevant-data
    /// toggle and shutdown.
    /// </summary>
    public class AddinTests
    {
        /// <summary>
        /// Only Id is settable, and Context and Tag always return null, so each callback gets
        /// nothing but the ribbon id.
        /// </summary>
        private class Control : IRibbonControl
        {
            public string Id { get; set; }
            public object Context => null;
            public string Tag => null;
        }

        /// <summary>
        /// This id goes to the ribbon callbacks as a Control and to HideShowNotRelevantData as a
        /// plain string.
        /// </summary>
        private const string Toggle = "RibbonButton_ShowHideNotRelevantData";

        /// <summary>
        /// The custom array is the ref argument that the IDTExtensibility2 OnConnection signature
        /// requires; it is passed as null.
        /// </summary>
        private static PluginModule Connect(Excel.Application app)
        {
            PluginModule module = new PluginModule();
            Array custom = null;
            module.OnConnection(app, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            return module;
        }

        [Fact]
        public void AddinStarts_RibbonShowsEveryTaskEnabled()
        {
            Session session = new Session(Books.Create(new[] { "P1" }, new object[,] { { 1 } }));
            PluginModule module = Connect(session.App);

            string xml = module.GetCustomUI("Microsoft.Excel.Workbook");
            // The regex collects every RibbonButton_ id in document order, so the labels array
            // lines up with the order of the buttons in the XML.
            string[] ids = Regex.Matches(xml, "id=\"(RibbonButton_\\w+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            string[] labels = ids.Select(id => module.RibbonButton_GetLabel(new Control { Id = id })).ToArray();

            // There are ten ids and the last one gives an empty label. The toggle starts with its
            // HIDE label because nothing is hidden yet.
            Assert.Equal(new[] { "VALUES DOWNLOAD", "VALUES UPLOAD", "CODES DOWNLOAD", "HIERARCHY UPLOAD", "HIERARCHY DOWNLOAD",
                "CELL INFO", "UNIT REFINER", "UNIT REFINER UPLOAD", "HIDE NOT RELEVANT DATA", "" }, labels);
            // SETTINGS is checked as a literal label attribute in the XML, not through
            // RibbonButton_GetLabel.
            Assert.Contains("label=\"SETTINGS\"", xml);
            Assert.All(ids, id => Assert.True(module.RibbonButton_GetEnabled(new Control { Id = id })));
            Assert.Equal("ZALRANEX v1.0.0", module.RibbonGroup_GetLabel(new Control { Id = "RibbonGroup_Zalranex" }));
            // A ribbon id from another Office host, such as this Outlook one, gets an empty string
            // instead of the workbook XML.
            Assert.Equal("", module.GetCustomUI("Microsoft.Outlook.Mail.Read"));
        }

        [Fact]
        public void Settings_SaveProtectsPasswordsAndAppliesTheLogLevel()
        {
            PluginController controller = new PluginController();
            controller.OnInitialize(new Excel.Application());
            Config config = controller.Data.Config;
            config.Password = "secret";
            config.WorksheetPassword = "sheet";
            config.LogLevel = LogLevel.Information;

            // SaveConfig both stores the passwords and applies the log level, as the asserts below
            // show.
            controller.Data.SaveConfig(config);

            // Settings.Default holds the protected form, not the plain text, and
            // DataProtection.Unprotect gives the original back.
            Assert.NotEqual("secret", Settings.Default.Password);
            Assert.Equal("secret", DataProtection.Unprotect(Settings.Default.Password));
            Assert.Equal("sheet", DataProtection.Unprotect(Settings.Default.WorksheetPassword));
            // The level is pushed into the shared Logger.CurrentLogger, not only kept in Config.
            Assert.Equal(LogLevel.Information, Logger.CurrentLogger.LogLevel);
            // An empty password stays empty when protected.
            Assert.Equal("", DataProtection.Protect(""));
        }

        [Fact]
        public void Config_ComesFromPimConfigWhenItExistsAndGoesBackToIt()
        {
            // The test uses the real PimConfig.xml in the user's roaming AppData. It therefore
            // keeps the old text and puts it back in finally, so the user's own config survives.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PIM", "PimConfig.xml");
            string before = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                File.Delete(file);
                // Clearing ServiceURL makes the first check depend only on the missing file: with
                // neither value set, Config.ServiceURL falls back to
                // CommonInfoProvider.ServiceUrlDefault.
                Settings.Default.ServiceURL = "";
                PluginData withoutFile = new PluginData();
                withoutFile.OnInitialize(null);
                Assert.Equal(CommonInfoProvider.ServiceUrlDefault, withoutFile.Config.ServiceURL);

                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Address maps to Config.ServiceURL and Username maps to Config.UserName.
                File.WriteAllText(file, "<PimConfig><Address>http://pim/</Address><Username>anna</Username><Password>pw</Password></PimConfig>");
                PluginData data = new PluginData();
                data.OnInitialize(null);
                Assert.Equal("http://pim/", data.Config.ServiceURL);
                Assert.Equal("anna", data.Config.UserName);

                Config config = data.Config;
                config.UserName = "mario";
                data.SaveConfig(config);
                // SaveConfig writes to the same file, and a fresh PimConfig read shows the new
                // user name there.
                Assert.Equal("mario", new PimConfig().Username);
            }
            finally
            {
                // The file is deleted in every case, so a file this test created does not survive
                // when none existed before.
                File.Delete(file);
                if (before != null)
                {
                    File.WriteAllText(file, before);
                }
            }
        }

        [Fact]
        public void TaskWithoutCredentials_SaysSoAndOpensTheSettings()
        {
            Session session = new Session(Books.Create(new[] { "P1" }, new object[,] { { 1 } }));
            PluginController controller = new PluginController();
            controller.OnInitialize(session.App);
            Config config = controller.Data.Config;
            // A blank UserName is the missing credential that the task must report.
            config.UserName = "";
            controller.Data.SaveConfig(config);

            // Every dialog is answered Cancel and recorded in Seen. Two are expected: a message
            // first, then FormSettings. Cancelling the settings form must leave the controller not
            // busy.
            using (DialogAnswers answers = new DialogAnswers(f => DialogResult.Cancel))
            {
                controller.StartUpload(CurrentTaskType.PalletLoader);

                Assert.Equal(2, answers.Seen.Count);
                Assert.StartsWith(nameof(FormSettings), answers.Seen[1]);
            }
            Assert.False(controller.IsBusy);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void HideNotRelevantData_HidesColumnsAndTheToggleFollows(bool addressLine)
        {
            // Two pallets with three values each. The same results are expected with and without
            // the address line.
            Session session = new Session(Books.Create(new[] { "P1", "P2" }, new object[,] { { 1, 2, 3 }, { 4, 5, 6 } }, addressLine));
            PluginModule module = Connect(session.App);
            Excel.Worksheet pallets = (Excel.Worksheet)session.Book.Worksheets["PALLETS"];
            Control toggle = new Control { Id = Toggle };

            // Pressing the toggle keeps column C visible, hides D, keeps the pressed state and
            // flips the label to SHOW.
            module.RibbonButton_ShowHideNotRelevantData_Settings_OnAction(toggle, true);

            Assert.False(Convert.ToBoolean(((Excel.Range)pallets.Columns["C"]).Hidden));
            Assert.True(Convert.ToBoolean(((Excel.Range)pallets.Columns["D"]).Hidden));
            Assert.True(module.RibbonButton_ShowHideNotRelevantData_GetPressed(toggle));
            Assert.Equal("SHOW NOT RELEVANT DATA", module.RibbonButton_GetLabel(toggle));

            // Releasing the toggle shows D again.
            module.RibbonButton_ShowHideNotRelevantData_Settings_OnAction(toggle, false);

            Assert.False(Convert.ToBoolean(((Excel.Range)pallets.Columns["D"]).Hidden));
            Assert.False(module.RibbonButton_ShowHideNotRelevantData_GetPressed(toggle));
        }

        [Fact]
        public void HideNotRelevantData_HidesRowsWhenTransposedAndKeepsTheSheetPassword()
        {
            // With transpose the pallets lie in rows, so the same rule hides row 6 and keeps row 5
            // instead of acting on columns.
            Session session = new Session(Books.Create(new[] { "P1", "P2", "P3" }, new object[,] { { 1 }, { 2 }, { 3 } }, transpose: true));
            PluginController controller = new PluginController();
            controller.OnInitialize(session.App);
            Config config = controller.Data.Config;
            config.WorksheetPassword = "pw";
            controller.Data.SaveConfig(config);
            Excel.Worksheet pallets = (Excel.Worksheet)session.Book.Worksheets["PALLETS"];
            // The sheet is protected with the configured WorksheetPassword. After hiding, it must
            // be protected again with that same password: "other" fails and "pw" works.
            pallets.Protect("pw");

            controller.HideShowNotRelevantData(true, Toggle);

            Assert.False(Convert.ToBoolean(((Excel.Range)pallets.Rows[5]).Hidden));
            Assert.True(Convert.ToBoolean(((Excel.Range)pallets.Rows[6]).Hidden));
            Assert.True(pallets.ProtectContents);
            Assert.ThrowsAny<Exception>(() => pallets.Unprotect("other"));
            pallets.Unprotect("pw");
        }

        [Fact]
        public void ClosingTheHost_AbortsTheRunningJobFirst()
        {
            using (ServerFixture server = new ServerFixture())
            {
                // 400 pallets with no values make the upload long enough to still be running at
                // shutdown.
                Session session = new Session(Books.Create(Enumerable.Range(1, 400).Select(i => "P" + i).ToArray(), new object[400, 1]));
                PluginModule module = Connect(session.App);
                // The module's private _controller is read by reflection, so the test watches the
                // same JobWrapper that the shutdown path acts on.
                PluginController controller = (PluginController)typeof(PluginModule)
                    .GetField("_controller", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(module);
                JobWrapper jobs = controller.Data.JobWrapper;
                BaseResult result = null;
                // Completed hands over the final result, which is kept to check Aborted.
                jobs.Completed += (t, r) => result = r;
                jobs.StartUpload(CurrentTaskType.PalletLoader, session.FileArgs(server.Config()));
                // Shutdown starts only once IsBackgroundModeAvailable turns true, or after 20
                // seconds.
                System.Threading.SpinWait.SpinUntil(() => jobs.IsBackgroundModeAvailable, 20000);

                Array custom = null;
                // Any dialog raised during shutdown is answered OK, so the test cannot block on
                // it.
                using (new DialogAnswers(f => DialogResult.OK))
                {
                    // The calls come in the host's order: OnBeginShutdown first, then
                    // OnDisconnection with HostShutdown.
                    module.OnBeginShutdown(ref custom);
                    module.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
                }

                Assert.False(jobs.IsBusy);
                // Completed may arrive after OnDisconnection returns, so the test waits up to 5
                // seconds for an aborted result.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => result != null, 5000) && result.Aborted);
                // Once disconnected, the module no longer answers this ribbon query; it ends in a
                // NullReferenceException.
                Assert.Throws<NullReferenceException>(() => module.RibbonButton_ShowHideNotRelevantData_GetPressed(new Control { Id = Toggle }));
            }
        }
    }
}
