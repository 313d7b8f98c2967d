// Stands in for Excel's smaller collections (Microsoft.Office.Interop.Excel) and the Office core types
// the add-in uses (Microsoft.Office.Core). Names, styles, shapes, OLE objects, connections and custom
// XML parts are not read from files by the stand-in, so those collections stay empty.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Microsoft.Office.Interop.Excel
{
    public abstract class ComCollection<T> : IEnumerable
    {
        internal readonly List<T> Items = new List<T>();

        public int Count => Items.Count;

        public IEnumerator GetEnumerator()
        {
            return Items.ToList().GetEnumerator();
        }
    }

    public interface Name
    {
        string Name { get; }

        object Visible { get; }
    }

    public sealed class Names : ComCollection<Name>
    {
    }

    public sealed class Style
    {
        public string Name { get; }

        public bool BuiltIn { get; }

        public bool Visible { get; }
    }

    public sealed class Styles : ComCollection<Style>
    {
        public Style this[object Index] => Items[Convert.ToInt32(Index) - 1];
    }

    public sealed class Shape
    {
        public string Name { get; }

        public string AlternativeText { get; }

        public string Title { get; }

        public Microsoft.Office.Core.MsoTriState Visible { get; }
    }

    public sealed class Shapes : ComCollection<Shape>
    {
    }

    public sealed class OLEObject
    {
        public string progID { get; }

        public string Name { get; }

        public bool Visible { get; }
    }

    public sealed class OLEObjects : ComCollection<OLEObject>
    {
    }

    public sealed class WorkbookConnection
    {
        public string Name { get; }
    }

    public sealed class Connections : ComCollection<WorkbookConnection>
    {
    }

    /// <summary>
    /// Excel's file add-in list (.xla, .xlam, .xll); an installed add-in is open.
    /// </summary>
    public sealed class AddIns : ComCollection<AddIn>
    {
        public AddIn Add(string Filename, object CopyFile = null)
        {
            var fullName = Path.GetFullPath(Filename);
            var addIn = Items.FirstOrDefault(item => string.Equals(item.FullName, fullName, StringComparison.OrdinalIgnoreCase));
            if (addIn == null)
            {
                addIn = new AddIn(fullName);
                Items.Add(addIn);
            }

            return addIn;
        }
    }

    public sealed class AddIn
    {
        internal AddIn(string fullName)
        {
            FullName = fullName;
        }

        public string Name => Path.GetFileName(FullName);

        public string FullName { get; }

        public bool Installed { get; set; }

        public bool IsOpen => Installed;
    }
}

namespace Microsoft.Office.Core
{
    public enum MsoTriState
    {
        msoTrue = -1,
        msoFalse = 0,
        msoCTrue = 1,
        msoTriStateMixed = -2,
        msoTriStateToggle = -3
    }

    public sealed class CustomXMLParts : Microsoft.Office.Interop.Excel.ComCollection<object>
    {
    }

    /// <summary>
    /// Like Excel, the list comes from the Addins registry keys of both hives (HKCU over HKLM).
    /// </summary>
    public sealed class COMAddIns : Microsoft.Office.Interop.Excel.ComCollection<COMAddIn>
    {
        private const string AddInsPath = @"Software\Microsoft\Office\Excel\Addins";

        /// <summary>
        /// A 1-based position or a ProgId.
        /// </summary>
        public COMAddIn Item(ref object Index)
        {
            var progId = Index as string;
            return progId != null
                ? Items.First(item => string.Equals(item.ProgId, progId, StringComparison.OrdinalIgnoreCase))
                : Items[Convert.ToInt32(Index) - 1];
        }

        /// <summary>
        /// Re-reads the registry; add-ins already listed keep their connection state, new ones are
        /// connected when their LoadBehavior says loaded.
        /// </summary>
        public void Update()
        {
            var found = new Dictionary<string, COMAddIn>(StringComparer.OrdinalIgnoreCase);
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using (var addIns = hive.OpenSubKey(AddInsPath))
                {
                    foreach (var progId in addIns?.GetSubKeyNames() ?? new string[0])
                    {
                        using (var key = addIns.OpenSubKey(progId))
                        {
                            found[progId] = Items.FirstOrDefault(item => string.Equals(item.ProgId, progId, StringComparison.OrdinalIgnoreCase))
                                ?? new COMAddIn(progId, key?.GetValue("Description") as string, (Convert.ToInt32(key?.GetValue("LoadBehavior") ?? 0) & 1) != 0);
                        }
                    }
                }
            }

            Items.Clear();
            Items.AddRange(found.Values);
        }
    }

    public sealed class COMAddIn
    {
        internal COMAddIn(string progId, string description, bool connect)
        {
            ProgId = progId;
            Description = description ?? string.Empty;
            Connect = connect;
        }

        public string ProgId { get; }

        public string Description { get; }

        public bool Connect { get; set; }
    }
}
