using System.Text;
using System.Threading;

namespace BaseServices.Utilities
{
    /// <summary>
    /// What the import's connections need before they are used: the legacy code pages (1256 for
    /// "ANSI" text files and the Persian text the databases keep) must be known to .NET. Setup is
    /// called by the import controller on every request; the work is done once.
    /// </summary>
    public static class LanlafenSystemManagerDbConnection
    {
        private static int _done;

        public static void Setup()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0)
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
    }
}

// Namespaces that the import files' using lines name and that hold no type of their own.
namespace BaseServices.LanlafenImport { }
namespace BaseServices.ExportImport { }
namespace HtmlDocumentNameSpace { }
