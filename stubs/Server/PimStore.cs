// The stand-in for the PIM web service (stubs/Server): the data it keeps in memory and what each task does to it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ElveRel.Code.WebService_Layer;
using Newtonsoft.Json.Linq;

namespace ElveRel.Stubs.Server
{
    public class PimStore
    {
        #region Types

        private class UnitVersion
        {
            public string Code, Value, User, Mandante;
            public DateTime Date;
        }

        #endregion

        #region Fields

        private static readonly string[] _tasks = { "PalletFiller", "PalletLoader", "HierarchyFiller", "HierarchyLoad", "HierarchyExport", "UnitRefinerUpload" };

        // One lock for units, roots and files: requests arrive on pool threads.
        private readonly object _lock = new object();
        private readonly Dictionary<string, List<UnitVersion>> _units = new Dictionary<string, List<UnitVersion>>();
        private readonly Dictionary<string, (List<string> Codes, byte[] Template, string User)> _roots = new Dictionary<string, (List<string>, byte[], string)>();
        private readonly List<(FilesProduced Info, byte[] Content)> _files = new List<(FilesProduced, byte[])>();
        private readonly ConcurrentDictionary<string, Job> _jobs = new ConcurrentDictionary<string, Job>();
        private readonly int _stepMs;

        #endregion

        #region Constructors

        public PimStore(int stepMs)
        {
            _stepMs = stepMs;
        }

        #endregion

        #region Jobs

        /// <summary>
        /// Reads the workbook now, so a bad request fails here rather than at the last poll.
        /// </summary>
        public JobModel StartJob(string task, string palletCode, bool includeValues, byte[] body, JObject user)
        {
            task = _tasks.FirstOrDefault(t => t.Equals(task, StringComparison.OrdinalIgnoreCase)) ?? throw new ServiceException(400, "Unknown task: " + task);
            List<string> codes = null;
            if (task == "HierarchyFiller" || task == "HierarchyExport")
            {
                lock (_lock)
                {
                    var root = _roots.TryGetValue(palletCode ?? "", out var found) ? found : throw new ServiceException(404, "Unknown hierarchy root");
                    (codes, body) = (root.Codes, body.Length == 0 ? root.Template : body);
                }
            }

            if (body.Length == 0)
            {
                throw new ServiceException(400, $"The {task} task needs a workbook");
            }

            int total, firstRow;
            using (PalletBook book = PalletBook.Open(body))
            {
                if (task == "HierarchyLoad" && book.Codes().Count == 0)
                {
                    throw new ServiceException(400, "The code column has no codes");
                }

                // A hierarchy job's rows are the root's codes it writes, not what the book held.
                total = Math.Max(1, codes != null ? codes.Count : book.LastRow - book.FirstDataRow + 1);
                firstRow = book.FirstDataRow;
            }

            // Made after the book is read, so its clock starts with the processing.
            Job job = new Job
            {
                Task = task, PalletCode = palletCode, IncludeValues = includeValues, Workbook = body, User = (string)user["Nome"],
                Mandante = (string)user["Mandante"], Total = total, FirstRow = firstRow, StepMs = _stepMs, Work = Apply
            };
            job.Log("Job started: " + task);
            job.Log($"Workbook read: {job.Total} rows");
            _jobs[job.Id] = job;
            return new JobModel { jobID = job.Id };
        }

        public Job GetJob(string id) => _jobs.TryGetValue(id, out Job job) ? job : throw new ServiceException(404, "Unknown job: " + id);

        public void AbortJob(string id)
        {
            (_jobs.TryRemove(id, out Job job) ? job : throw new ServiceException(404, "Unknown job: " + id)).Abort();
        }

        /// <summary>
        /// The task's work, run once when the job's last row is processed.
        /// </summary>
        private void Apply(Job job)
        {
            using (PalletBook book = PalletBook.Open(job.Workbook))
            lock (_lock)
            {
                switch (job.Task)
                {
                    case "PalletLoader":
                        job.Log($"Stored {Load(job, book)} values");
                        break;
                    case "HierarchyLoad":
                        List<string> codes = book.Codes();
                        _roots[codes[0]] = (codes, job.Workbook, job.User);
                        job.Log($"Stored hierarchy {codes[0]} with {codes.Count} codes");
                        break;
                    case "HierarchyFiller":
                    case "HierarchyExport":
                        WriteHierarchy(job, book);
                        break;
                    default:
                        job.Log($"Filled {Fill(book, book.FirstDataRow, book.LastRow)} rows");
                        break;
                }

                string name = (job.Task == "UnitRefinerUpload" ? "UnitRefiner" : job.Task) + DateTime.Now.ToString("_yyyyMMdd_HHmmss") + ".xlsx";
                if (job.Task == "UnitRefinerUpload")
                {
                    string id = Guid.NewGuid().ToString("N");
                    _files.Add((new FilesProduced
                    {
                        Id = id, FileName = name, AbsolutePath = "files/" + id, User = job.User, CreationDate = DateTime.Now,
                        OperationType = "UnitRefiner", Mandante = job.Mandante
                    }, book.Save()));
                    job.Log("Stored file " + name);
                }
                else if (job.Task.EndsWith("Filler") || job.Task == "HierarchyExport")
                {
                    job.Result = new FilesProducedFileModel { FileName = name, FileContent = book.Save() };
                }
            }
        }

        /// <summary>
        /// Stores every data cell of a row with a code as a new version of its unit; a row with
        /// values and no code is a problem and stores nothing.
        /// </summary>
        private int Load(Job job, PalletBook book)
        {
            int stored = 0;
            DateTime now = DateTime.Now;
            for (int row = book.FirstDataRow; row <= book.LastRow; row++)
            {
                if (book.HasData(row) && book.Code(row) == "")
                {
                    job.AddProblem(row, "", $"Row {row} has values but no code");
                    continue;
                }

                foreach (int column in book.DataColumns)
                {
                    string id = book.UnitId(row, column), value = book.Value(row, column);
                    if (id != null && value.Trim() != "")
                    {
                        if (!_units.TryGetValue(id, out List<UnitVersion> versions))
                        {
                            _units[id] = versions = new List<UnitVersion>();
                        }

                        versions.Add(new UnitVersion { Code = book.Code(row), Value = value, User = job.User, Mandante = job.Mandante, Date = now });
                        stored++;
                    }
                }
            }

            return stored;
        }

        /// <summary>
        /// Writes the current stored values into the rows; returns how many rows got at least one.
        /// </summary>
        private int Fill(PalletBook book, int firstRow, int lastRow)
        {
            int filled = 0;
            for (int row = firstRow; row <= lastRow; row++)
            {
                filled += book.Fill(row, id => _units.TryGetValue(id, out List<UnitVersion> v) ? v[v.Count - 1].Value : null) > 0 ? 1 : 0;
            }

            return filled;
        }

        /// <summary>
        /// The root's codes go down the code column and the old codes below them go; the rows get
        /// their stored values or, without includeValues, lose their data.
        /// </summary>
        private void WriteHierarchy(Job job, PalletBook book)
        {
            List<string> codes = _roots.TryGetValue(job.PalletCode, out var root) ? root.Codes : throw new ServiceException(404, "Unknown hierarchy root");
            int first = book.FirstDataRow, last = first + codes.Count - 1;
            for (int row = first; row <= Math.Max(last, book.LastRow); row++)
            {
                if (row > last)
                {
                    book.Clear(row, book.CodeColumn);
                    continue;
                }

                book.SetValue(row, book.CodeColumn, codes[row - first]);
                foreach (int column in job.IncludeValues ? Enumerable.Empty<int>() : book.DataColumns)
                {
                    book.Clear(row, column);
                }
            }

            job.Log($"Wrote {codes.Count} codes of {job.PalletCode}");
            if (job.IncludeValues)
            {
                job.Log($"Filled {Fill(book, first, last)} rows");
            }
        }

        #endregion

        #region Metadata

        public CercaFullMetadataModel GetMetadata(List<string> unitIds)
        {
            lock (_lock)
            {
                return new CercaFullMetadataModel { Items = unitIds.Where(id => id != null && _units.ContainsKey(id)).Select(id => Item(id, _units[id], _units[id].Count - 1)).ToList() };
            }
        }

        public StoricoAsOiListModel GetHistory(string unitId)
        {
            lock (_lock)
            {
                List<UnitVersion> versions = _units.TryGetValue(unitId, out List<UnitVersion> found) ? found : throw new ServiceException(404, "Unknown unit: " + unitId);
                return new StoricoAsOiListModel { Items = Enumerable.Range(0, versions.Count - 1).Reverse().Select(i => Item(unitId, versions, i)).ToList() };
            }
        }

        /// <summary>
        /// One version (0-based index) shaped as the add-in's CellInfoRow reads it: the value in
        /// the only Elemento, StoricoCount the number of versions before it.
        /// </summary>
        private static RiferimentoOI Item(string id, List<UnitVersion> versions, int index)
        {
            UnitVersion version = versions[index];
            string number = (index + 1).ToString();
            Elemento text = new Elemento { Contenuto = version.Value };
            BloccoTesto block = new BloccoTesto { Paragrafo = new List<Paragrafo> { new Paragrafo { Elemento = new List<Elemento> { text } } } };
            return new RiferimentoOI
            {
                UnderscoreId = id + "@" + number, Id = id, Versione = number, Tipo = "Unit", Mandante = version.Mandante, StatoVita = "Active",
                ModifiedBy = version.User, CreatedBy = versions[0].User, DataModifica = version.Date, DataCreazione = versions[0].Date,
                StoricoCount = index, Codice = new List<string> { version.Code },
                NaturaOI = new NaturaOI { Flusso = new Flusso { Componente = new List<Componente> { new Componente { BloccoTesto = block } } } }
            };
        }

        #endregion

        #region Hierarchy roots and produced files

        public GerarchiaListRootsModel GetRoots()
        {
            lock (_lock)
            {
                List<Root> roots = _roots.Select(r => new Root { Codice = r.Key, Descrizione = $"Hierarchy of {r.Value.Codes.Count} codes", Nome = r.Value.User }).ToList();
                return new GerarchiaListRootsModel { Roots = new Roots { Root = roots } };
            }
        }

        public FilesProducedModel GetFiles(string user)
        {
            lock (_lock)
            {
                return new FilesProducedModel { Items = _files.Where(f => f.Info.User == user).Select(f => f.Info).ToList() };
            }
        }

        /// <summary>
        /// Only the owner gets a file; to anyone else it does not exist.
        /// </summary>
        public FilesProducedFileModel GetFile(string id, string user)
        {
            lock (_lock)
            {
                var file = _files.FirstOrDefault(f => f.Info.Id == id && f.Info.User == user);
                if (file.Info == null)
                {
                    throw new ServiceException(404, "Unknown file: " + id);
                }

                file.Info.Downloaded = true;
                return new FilesProducedFileModel { FileName = file.Info.FileName, FileContent = file.Content };
            }
        }

        #endregion
    }
}
