// Stand-in for Excel, over ClosedXML: the host process.
//   mono Excel.exe <add-in dll> [workbook.xlsx]
// Opens the book (or a blank one), loads the add-in class that carries a ProgId, and shows the window.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Excel.exe <add-in dll> [workbook.xlsx]");
                return 2;
            }

            // The add-in was built against this assembly: hand it the running one, never a second copy.
            // Its other dependencies sit beside it, where Excel finds them through the add-in's
            // registered code base; name-only lookups (a resource reader type) would miss them.
            string addInFolder = Path.GetDirectoryName(Path.GetFullPath(args[0]));
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                string name = new AssemblyName(e.Name).Name;
                if (name == "Excel")
                {
                    return typeof(Application).Assembly;
                }
                string candidate = Path.Combine(addInFolder, name + ".dll");
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            };

            var app = new Application();
            if (args.Length > 1)
            {
                app.Workbooks.Open(Path.GetFullPath(args[1]));
            }
            else
            {
                app.Workbooks.Add();
            }

            object addIn = CreateAddIn(Path.GetFullPath(args[0]));
            System.Windows.Forms.Application.Run(new HostForm(app, addIn));
            return 0;
        }

        /// <summary>The public class with a ProgId, as Excel finds a COM add-in through its registration.</summary>
        private static object CreateAddIn(string path)
        {
            Assembly assembly = Assembly.LoadFrom(path);
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }
            Type type = types.FirstOrDefault(t => t.IsPublic && t.IsClass && !t.IsAbstract && t.GetCustomAttribute<ProgIdAttribute>() != null)
                        ?? throw new InvalidOperationException("No public class with a ProgId attribute in " + path);
            return Activator.CreateInstance(type);
        }
    }
}
