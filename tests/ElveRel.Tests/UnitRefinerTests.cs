/*
 * Tests the unit refiner's produced files. A UnitRefiner run with plain BaseArgs lists the user's
 * files, and a run with UnitRefinerArgs downloads the file whose id it names. PluginData falls
 * back to the documents folder when no download location is set.
 */
using System;
using System.IO;
using System.Linq;
using ElveRel.Code.Common_Layer;
using ElveRel.Code.Core_Layer;
using ElveRel.Code.WebService_Layer;
using ElveRel.Properties;
using Xunit;

namespace ElveRel.Tests
{
    public class UnitRefinerTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture _server;

        public UnitRefinerTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void ProducedFilesAreListedForTheirUserAndDownloaded()
        {
            // Uploading first ensures the user has at least one produced file.
            Session session = new Session(Books.Create(new[] { "U" + Guid.NewGuid().ToString("N").Substring(0, 6) }, new object[,] { { 1 } }));
            Assert.True(session.Run(CurrentTaskType.UnitRefinerUpload, session.FileArgs(_server.Config())).Succeeded);
            Config config = _server.Config();
            // A new empty folder, so the downloaded file can only come from this run.
            config.UnitRefinerDownloadLocation = Path.GetDirectoryName(Books.NewPath());

            UnitRefinerResult list = (UnitRefinerResult)session.Run(CurrentTaskType.UnitRefiner, new BaseArgs { Config = config });
            // The last listed item is taken as the file under test.
            FilesProduced file = list.Data.Items.Last();
            UnitRefinerResult download = (UnitRefinerResult)session.Run(CurrentTaskType.UnitRefiner, new UnitRefinerArgs { Config = config, FileId = file.Id });
            UnitRefinerResult again = (UnitRefinerResult)session.Run(CurrentTaskType.UnitRefiner, new BaseArgs { Config = config });
            // A second user's list must not show the first user's file; its Items can be null,
            // hence the empty list.
            UnitRefinerResult other = (UnitRefinerResult)session.Run(CurrentTaskType.UnitRefiner, new BaseArgs { Config = _server.Config("anna", "anna1") });

            Assert.False(file.Downloaded);
            Assert.Equal(Path.Combine(config.UnitRefinerDownloadLocation, file.FileName), download.FilePath);
            Assert.True(File.Exists(download.FilePath));
            Assert.True(again.Data.Items.Single(f => f.Id == file.Id).Downloaded);
            Assert.DoesNotContain(other.Data.Items ?? new System.Collections.Generic.List<FilesProduced>(), f => f.Id == file.Id);
        }

        [Fact]
        public void DownloadLocation_IsTheDocumentsFolderWhenNoneIsSet()
        {
            // An empty setting triggers the fallback. This writes the shared add-in settings,
            // which tests never touch in parallel.
            Settings.Default.UnitRefinerDownloadLocation = "";
            PluginData data = new PluginData();

            data.OnInitialize(null);

            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal), data.Config.UnitRefinerDownloadLocation);
        }
    }
}
