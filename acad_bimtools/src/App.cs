/*
 * Registers the plug-in's three commands: a cadastral map import, a room tag on a picked polyline,
 * and a room table. On load, room links are reloaded in the active drawing and, through
 * DocumentCreated, in each drawing created later, each time in its own transaction. The map
 * command asks for a file path. A .vfk file takes two more answers and is converted first, and the
 * path of the resulting SVG goes to the map generator.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using acad_bimtools.Cadastre;
using acad_bimtools.Common;
using acad_bimtools.Room;
using SolveriaTools.Common;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Runtime;

[assembly: ExtensionApplication(typeof(acad_bimtools.App))]

namespace acad_bimtools
{
    public class App : IExtensionApplication
    {
        /// <summary>
        /// Room tag block name; the block itself gets the scale as suffix.
        /// </summary>
        public const string RoomTagBlockName = "BT_ROOM_TAG";

        /// <summary>
        /// The level typed last, offered as the default of the next level prompt.
        /// </summary>
        public static string roomLevel = "1";

        public void Initialize()
        {
            // Subscribing covers drawings created after load, and the direct call below covers the
            // one already open.
            Application.DocumentManager.DocumentCreated += (sender, e) => ReloadRoomLinks(e.Document);
            ReloadRoomLinks(Application.DocumentManager.MdiActiveDocument);
        }

        [CommandMethod("BT_CADASTRE")]
        public void DrawCadastralMap()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // AllowSpaces keeps a space in the path from ending the input.
            var fileResult = doc.Editor.GetString(new PromptStringOptions("\n" + LocalizationManager.GetString("PromptMapFile")) { AllowSpaces = true });
            if (fileResult.Status != PromptStatus.OK)
            {
                return;
            }
            var fileArgs = new ExtractedFileArg { DownloadFile = fileResult.StringResult };
            var mapGenerator = new MapGenerator(fileArgs);
            // The extension test ignores case, so map.VFK also takes the conversion branch; any
            // other file goes straight to the generator.
            if (string.Equals(Path.GetExtension(fileArgs.DownloadFile), ".vfk", StringComparison.OrdinalIgnoreCase))
            {
                var unitsResult = doc.Editor.GetString(new PromptStringOptions("\n" + LocalizationManager.GetString("PromptVfkUnits")) { UseDefaultValue = true, DefaultValue = "1" });
                if (unitsResult.Status != PromptStatus.OK)
                {
                    return;
                }
                var originResult = doc.Editor.GetString(new PromptStringOptions("\n" + LocalizationManager.GetString("PromptVfkOrigin")) { UseDefaultValue = true, DefaultValue = "No" });
                if (originResult.Status != PromptStatus.OK)
                {
                    return;
                }
                // Any answer beginning with Y or y, such as Yes, gives origin 1; the default No
                // and every other answer give 0.
                var originAtCentre = originResult.StringResult.StartsWith("Y", StringComparison.OrdinalIgnoreCase);
                fileArgs.Parameters = new NameValueCollection { { "units", unitsResult.StringResult }, { "origin", originAtCentre ? "1" : "0" } };
                if (!new VfkParser().CreateSvg(fileArgs))
                {
                    doc.Editor.WriteMessage("\n" + LocalizationManager.GetString("ErrVfkNotConverted") + "\n");
                    return;
                }
                // The SVG path is the input path with its extension swapped, e.g. a.vfk gives
                // a.svg.
                mapGenerator.SvgFromVfkFile = Path.ChangeExtension(fileArgs.DownloadFile, ".svg");
            }
            mapGenerator.Generate(doc, new ProgressForm());
            mapGenerator.ShowMessage(doc);
        }

        [CommandMethod("BT_ROOMTAG")]
        public void InsertRoomTag()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var options = new PromptEntityOptions("\n" + LocalizationManager.GetString("PromptSelectRoomCurve"));
            // The reject message is set before the allowed class is added, which is the order the
            // prompt options require.
            options.SetRejectMessage("\n" + LocalizationManager.GetString("ErrRoomTagNotPolyline"));
            options.AddAllowedClass(typeof(Polyline), true);
            var result = doc.Editor.GetEntity(options);
            if (result.Status != PromptStatus.OK)
            {
                return;
            }
            // Errors from tagging are shown as their message on the command line rather than
            // ending the command.
            try
            {
                new RoomManager(RoomTagBlockName).InsertRoomTag(doc, result.ObjectId, RoomTagBlockName);
            }
            catch (System.Exception e)
            {
                doc.Editor.WriteMessage(e.Message + "\n");
            }
        }

        [CommandMethod("BT_ROOMTABLE")]
        public void CreateRoomTable()
        {
            new RoomManager(RoomTagBlockName).CreateRoomTable(RoomTagBlockName);
        }

        /// <summary>
        /// Commits so the reload's changes are kept; if the reload throws, the using block disposes
        /// the transaction, which aborts it.
        /// </summary>
        private static void ReloadRoomLinks(Document doc)
        {
            using (var tx = doc.Database.TransactionManager.StartTransaction())
            {
                RoomManager.ReloadExtensionDictionary(doc, tx);
                tx.Commit();
            }
        }
    }
}
