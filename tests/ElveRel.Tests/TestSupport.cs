using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ClosedXML.Excel;
using ElveRel.Code.Common_Layer;
using ElveRel.Code.Excel_Layer;
using ElveRel.Code.WebService_Layer;
using Excel = Microsoft.Office.Interop.Excel;

// The tests share the add-in's settings, its logger and one X display.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ElveRel.Tests
{
    /// <summary>
    /// The service stand-in in its own process on a free port, as a user starts it.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        private readonly Process _process;

        public string Url { get; }

        public ServerFixture()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Url = "http://localhost:" + port + "/";
            string folder = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "ElveRel.Tests"), Path.Combine("stubs", "Server"));
            _process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(folder, "Server.exe")}\" --port {port} --step-ms 5")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = folder
            });

            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("localhost", port).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new Exception("The service stand-in did not start");
        }

        public Config Config(string user = "mario", string password = "mario1")
        {
            return new Config
            {
                ServiceURL = Url, UserName = user, Password = password, AbortAfterInterval = 60,
                SwitchToBackgroundInterval = 60, JobStatusQueryInterval = 20, WorksheetPassword = "",
                UnitRefinerDownloadLocation = Path.GetTempPath()
            };
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
            }
        }
    }

    /// <summary>
    /// Workbooks of the layout the tasks read: SETTINGS with or without the address line, PALLETS
    /// with codes in A from row 5, batches in row 2, load units in row 3, relevance in row 4 and
    /// values from C5.
    /// </summary>
    public static class Books
    {
        public static string NewPath()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ElveRelTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "book.xlsx");
        }

        public static string Create(string[] codes, object[,] values, bool addressLine = true, bool transpose = false)
        {
            string path = NewPath();
            using (XLWorkbook book = new XLWorkbook())
            {
                IXLWorksheet pallets = book.Worksheets.Add("PALLETS");
                IXLWorksheet settings = book.Worksheets.Add("SETTINGS");
                int shift = addressLine ? 0 : 4;
                if (addressLine)
                {
                    settings.Cell(1, 2).Value = "address";
                    settings.Cell(1, 3).Value = "http://localhost/";
                }
                settings.Cell(6 - shift, 3).Value = "A";
                settings.Cell(9 - shift, 3).Value = transpose ? "5" : "C";
                settings.Cell(10 - shift, 3).Value = 2;
                settings.Cell(12 - shift, 3).Value = 3;
                settings.Cell(13 - shift, 3).Value = 5;
                settings.Cell(16 - shift, 3).Value = transpose ? "true" : "false";
                settings.Cell(37 - shift, 3).Value = transpose ? "B" : "4";

                for (int c = 0; c < values.GetLength(1); c++)
                {
                    pallets.Cell(2, 3 + c).Value = "B" + (c / 2 + 1);
                    pallets.Cell(3, 3 + c).Value = c % 2 + 1;
                    pallets.Cell(4, 3 + c).Value = c % 2 == 0 ? "x" : "";
                }
                for (int r = 0; r < codes.Length; r++)
                {
                    pallets.Cell(5 + r, 1).Value = codes[r];
                    pallets.Cell(5 + r, 2).Value = r % 2 == 0 ? "x" : "";
                    for (int c = 0; c < values.GetLength(1); c++)
                    {
                        if (values[r, c] != null)
                        {
                            pallets.Cell(5 + r, 3 + c).Value = values[r, c];
                        }
                    }
                }
                book.SaveAs(path);
            }
            return path;
        }

        public static object Value(string path, string sheet, int row, int column)
        {
            using (XLWorkbook book = new XLWorkbook(path))
            {
                IXLCell cell = book.Worksheet(sheet).Cell(row, column);
                return cell.IsEmpty() ? null : cell.Value;
            }
        }
    }

    /// <summary>
    /// The Excel stand-in with one book open, an ExcelHelper and a JobWrapper over it, as the
    /// controller joins them.
    /// </summary>
    public sealed class Session
    {
        public Excel.Application App { get; } = new Excel.Application();
        public ExcelHelper Excel { get; }
        public JobWrapper Jobs { get; }
        public Excel.Workbook Book { get; }

        public Session(string path = null)
        {
            Excel = new ExcelHelper(App, new LocalizationManager());
            Jobs = new JobWrapper(Excel);
            Book = path == null ? App.Workbooks.Add() : App.Workbooks.Open(path);
        }

        /// <summary>
        /// Runs one job and waits for its Completed event.
        /// </summary>
        public BaseResult Run(CurrentTaskType taskType, BaseArgs args, Action<JobWrapper> whileRunning = null)
        {
            BaseResult result = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                JobWrapper.CompletedHandler handler = (t, r) => { result = r; done.Set(); };
                Jobs.Completed += handler;
                Jobs.StartUpload(taskType, args);
                whileRunning?.Invoke(Jobs);
                bool finished = done.Wait(TimeSpan.FromSeconds(60));
                Jobs.Completed -= handler;
                if (!finished)
                {
                    throw new TimeoutException("The job did not complete");
                }
            }
            return result;
        }

        public FileUploadArgs FileArgs(Config config, string palletCode = null, bool? includeValues = null)
        {
            return new FileUploadArgs
            {
                Config = config, OriginalWorkbook = Book, OriginalFilePath = Book.FullName == Book.Name ? null : Book.FullName,
                PalletCode = palletCode, IncludeValues = includeValues
            };
        }

        public object Cell(string sheet, int row, int column)
        {
            return ((Excel.Range)((Excel.Worksheet)Book.Worksheets[sheet]).Cells[row, column]).Value2;
        }
    }
}

namespace ElveRel.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;

    /// <summary>
    /// Answers the modal dialogs that a ribbon task opens on the test's thread, as a user would:
    /// a WinForms timer of that thread ticks inside their modal loops. Meanwhile the job's events
    /// are posted to this thread too, as the host's one UI thread gets them: Mono's own context
    /// posts to a control of whichever thread made the first one, and xunit runs each test on a
    /// pool thread that may not be that one, so its modal loops would never see them.
    /// </summary>
    public sealed class DialogAnswers : IDisposable
    {
        private readonly SynchronizationContext _previousContext = SynchronizationContext.Current;
        private readonly bool _previousAutoInstall = WindowsFormsSynchronizationContext.AutoInstall;
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 100 };
        private readonly HashSet<Form> _answered = new HashSet<Form>();

        /// <summary>Type name and caption of every dialog answered, in order.</summary>
        public List<string> Seen { get; } = new List<string>();

        public DialogAnswers(Func<Form, DialogResult?> answer)
        {
            _timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && !_answered.Contains(f)).ToList())
                {
                    DialogResult? result = answer(form);
                    if (result != null)
                    {
                        _answered.Add(form);
                        Seen.Add(form.GetType().Name + ":" + form.Text);
                        form.DialogResult = result.Value;
                    }
                }
            };
            _timer.Start();

            // Without this, the next control made would put Mono's context back.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SynchronizationContext.SetSynchronizationContext(new ThreadContext());
        }

        public void Dispose()
        {
            _timer.Dispose();
            WindowsFormsSynchronizationContext.AutoInstall = _previousAutoInstall;
            SynchronizationContext.SetSynchronizationContext(_previousContext);
        }

        /// <summary>
        /// Posts to a control of the thread that made it. The control is never disposed, so an
        /// event posted late does not throw on the job's thread.
        /// </summary>
        private sealed class ThreadContext : SynchronizationContext
        {
            private readonly Control _control = new Control();

            public ThreadContext()
            {
                _control.CreateControl();
            }

            public override void Post(SendOrPostCallback callback, object state)
            {
                _control.BeginInvoke(callback, state);
            }
        }
    }
}
