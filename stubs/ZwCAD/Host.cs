// Stand-in for the CAD host program: opens one drawing, loads the plug-in named on the command line and runs typed commands.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.Runtime;

namespace ZwSoft.ZwCAD
{
    public static class Host
    {
        public static void Main(string[] args)
        {
            Application.DocumentManager.Add("Drawing1.dwg");
            var plugin = Assembly.LoadFrom(args[0]);
            var commands = plugin.GetTypes().SelectMany(t => t.GetMethods())
                .Where(m => m.GetCustomAttribute<CommandMethodAttribute>() != null)
                .ToDictionary(m => m.GetCustomAttribute<CommandMethodAttribute>().GlobalName.ToUpperInvariant());
            foreach (var start in plugin.GetCustomAttributes<ExtensionApplicationAttribute>())
            {
                ((IExtensionApplication)Activator.CreateInstance(start.Type)).Initialize();
            }
            while (true)
            {
                Console.Write("\nCommand: ");
                var line = Console.ReadLine();
                if (line == null)
                {
                    Console.WriteLine();
                    return;
                }
                if (Console.IsInputRedirected)
                {
                    Console.WriteLine(line);
                }
                var name = line.Trim().ToUpperInvariant();
                try
                {
                    Run(name, commands);
                }
                catch (System.Exception e)
                {
                    Console.WriteLine((e is TargetInvocationException && e.InnerException != null ? e.InnerException : e).Message);
                }
            }
        }

        private static void Run(string name, Dictionary<string, MethodInfo> commands)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (name == "PLINE")
            {
                Pline(doc);
            }
            else if (name == "LIST")
            {
                // LIST here prints the whole drawing without asking for objects, whereas the real
                // LIST command first asks the user to select objects.
                List(doc.Database);
            }
            else if (name == "VERTEX")
            {
                Vertex(doc);
            }
            else if (commands.TryGetValue(name, out var command))
            {
                // An instance command method gets a new object of its class on every call here;
                // the real host keeps one object of that class per document.
                command.Invoke(command.IsStatic ? null : Activator.CreateInstance(command.DeclaringType), null);
            }
            else if (name.Length > 0)
            {
                doc.Editor.WriteMessage($"Unknown command \"{name}\".  Press F1 for help.");
            }
        }

        /// <summary>
        /// Draws a polyline on the current layer from typed points; "c" closes it.
        /// </summary>
        private static void Pline(Document doc)
        {
            var polyline = new Polyline();
            var start = doc.Editor.GetPoint("\nSpecify start point");
            if (start.Status != PromptStatus.OK)
            {
                return;
            }
            polyline.AddVertexAt(0, new Point2d(start.Value.X, start.Value.Y), 0, 0, 0);
            while (true)
            {
                var answer = doc.Editor.GetString(new PromptStringOptions("\nSpecify next point or [Close]"));
                if (answer.Status != PromptStatus.OK || answer.StringResult.Length == 0)
                {
                    break;
                }
                if (answer.StringResult.Equals("c", StringComparison.OrdinalIgnoreCase) || answer.StringResult.Equals("close", StringComparison.OrdinalIgnoreCase))
                {
                    polyline.Closed = true;
                    break;
                }
                if (Editor.TryParsePoint(answer.StringResult, out var point))
                {
                    polyline.AddVertexAt(polyline.NumberOfVertices, new Point2d(point.X, point.Y), 0, 0, 0);
                }
                else
                {
                    doc.Editor.WriteMessage("\nPoint or option keyword required.");
                }
            }
            if (polyline.NumberOfVertices < 2)
            {
                return;
            }
            using (var tx = doc.Database.TransactionManager.StartTransaction())
            {
                var modelSpace = (BlockTableRecord)tx.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                modelSpace.AppendEntity(polyline);
                tx.AddNewlyCreatedDBObject(polyline, true);
                tx.Commit();
            }
        }

        /// <summary>
        /// Moves one vertex of a polyline, as a grip edit does.
        /// </summary>
        private static void Vertex(Document doc)
        {
            var options = new PromptEntityOptions("\nSelect polyline");
            options.SetRejectMessage("\nObject is not a polyline.");
            options.AddAllowedClass(typeof(Polyline), true);
            var selected = doc.Editor.GetEntity(options);
            if (selected.Status != PromptStatus.OK)
            {
                return;
            }
            var index = doc.Editor.GetString(new PromptStringOptions("\nVertex number (from 0)"));
            if (index.Status != PromptStatus.OK || !int.TryParse(index.StringResult, out var vertex))
            {
                doc.Editor.WriteMessage("\nRequires an integer value.");
                return;
            }
            var point = doc.Editor.GetPoint("\nSpecify new vertex location");
            if (point.Status != PromptStatus.OK)
            {
                return;
            }
            using (var tx = doc.Database.TransactionManager.StartTransaction())
            {
                var polyline = (Polyline)tx.GetObject(selected.ObjectId, OpenMode.ForWrite);
                polyline.SetPointAt(vertex, new Point2d(point.Value.X, point.Value.Y));
                tx.Commit();
            }
        }

        /// <summary>
        /// Prints the layers, text styles, table styles, block definitions, the model space
        /// entities with their attributes and extension dictionaries, and the model space's own.
        /// </summary>
        private static void List(Database db)
        {
            foreach (var layer in ((SymbolTable)DBObject.Find(db.LayerTableId)).Select(DBObject.Find).Cast<LayerTableRecord>())
            {
                Console.WriteLine($"Layer \"{layer.Name}\" {layer}");
            }
            foreach (var style in ((SymbolTable)DBObject.Find(db.TextStyleTableId)).Select(DBObject.Find).Cast<TextStyleTableRecord>())
            {
                Console.WriteLine($"Text style \"{style.Name}\" {style}");
            }
            foreach (var style in (DBDictionary)DBObject.Find(db.TableStyleDictionaryId))
            {
                Console.WriteLine($"Table style \"{style.Key}\"");
            }
            foreach (var block in ((SymbolTable)DBObject.Find(db.BlockTableId)).Select(DBObject.Find).Cast<BlockTableRecord>())
            {
                Console.WriteLine(block.Name == BlockTableRecord.ModelSpace ? "Model space" : $"Block \"{block.Name}\"" + (string.IsNullOrEmpty(block.Comments) ? "" : $" ({block.Comments})"));
                foreach (var entity in block.Select(DBObject.Find).Cast<Entity>())
                {
                    Console.WriteLine($"  [{entity.Handle}] {entity.GetType().Name} layer \"{entity.Layer}\" {entity}");
                    if (entity is BlockReference reference)
                    {
                        foreach (var attribute in reference.AttributeCollection.Select(DBObject.Find).Cast<AttributeReference>())
                        {
                            Console.WriteLine($"    attribute {attribute.Tag} = \"{attribute.TextString}\" at {attribute.Position}" + (attribute.Invisible ? ", invisible" : ""));
                        }
                    }
                    ListDictionary(entity.ExtensionDictionary, "    ");
                }
                ListDictionary(block.ExtensionDictionary, "  ");
            }
        }

        private static void ListDictionary(ObjectId dictionaryId, string indent)
        {
            if (!dictionaryId.IsNull)
            {
                foreach (var entry in (DBDictionary)DBObject.Find(dictionaryId))
                {
                    Console.WriteLine($"{indent}extension dictionary {entry.Key} = {DBObject.Find(entry.Value)}");
                }
            }
        }
    }
}
