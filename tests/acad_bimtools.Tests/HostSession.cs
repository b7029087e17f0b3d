using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using acad_bimtools.Room;
using Xunit;
using ZwSoft.ZwCAD;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace acad_bimtools.Tests
{
    /// <summary>
    /// Runs the host with the plug-in on typed lines, as a user at the command line.
    /// </summary>
    internal static class HostSession
    {
        public static Document Document => Application.DocumentManager.MdiActiveDocument;

        /// <summary>
        /// Starts the host as a new process would: no room links in memory, the first level offered.
        /// </summary>
        public static string Start(params string[] lines)
        {
            ForgetRoomLinks();
            App.roomLevel = "1";
            var output = Type(lines);
            Host.Main(new[] { typeof(App).Assembly.Location });
            return output.ToString();
        }

        /// <summary>
        /// Sets the lines that the next prompts read; the returned writer collects what is printed.
        /// </summary>
        public static StringWriter Type(params string[] lines)
        {
            var output = new StringWriter();
            Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));
            Console.SetOut(output);
            return output;
        }

        public static void ForgetRoomLinks()
        {
            foreach (var map in new[] { "mCurveIdToTextRefId", "mTables" })
            {
                ((IDictionary)typeof(RoomManager).GetField(map, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            }
        }

        public static T[] ModelSpace<T>(Document document = null) where T : Entity
        {
            var db = (document ?? Document).Database;
            using (var tx = db.TransactionManager.StartTransaction())
            {
                var modelSpace = (BlockTableRecord)tx.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                return modelSpace.Select(id => tx.GetObject(id, OpenMode.ForRead)).OfType<T>().ToArray();
            }
        }

        public static string TempFile(string name, string text)
        {
            var directory = Path.Combine(Path.GetTempPath(), "acad_bimtools_tests");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, name);
            File.WriteAllText(path, text);
            return path;
        }
    }
}
